/*
 * Reads and writes whole files for the configuration code, turning failures into a null or false
 * result instead of an exception. The two readers check the path and the file's existence first,
 * and return null when either check or the read fails. The writer replaces any existing file with
 * the given bytes. Callers treat null or false as "no data" and carry on.
 */
using System;
using System.IO;

namespace SydeDex.common
{      
    public class FileUtils
    {    
               /// <summary>
               /// Returns the full contents, or null when the path is null or empty, the file does
               /// not exist, or reading fails; the exceptions thrown below are caught by this
               /// method's own handler, so none reach the caller.
               /// </summary>
               public static byte[] ReadFileToByte(string filePath)       
        {            
            try            
            {                
                if (string.IsNullOrEmpty(filePath))                
                {                    
                    throw new ArgumentNullException("Filepath is empty");                
                }                
                else if (!File.Exists(filePath))                
                {                    
                    throw new NullReferenceException("File is not exist path= ");                
                }                
                else                
                {                    
                    var buffer = File.ReadAllBytes(filePath);                    
                    return buffer;                
                }            
            }            
            catch (Exception)            
            {                                
            }

            return null;
        }
        
                
        /// <summary>
        /// Returns the text with its line breaks removed, because ReadLine strips terminators and
        /// lines are appended with no separator: a file holding "a", a newline, then "b" yields
        /// "ab". Returns null on an empty path, a missing file or any read error.
        /// </summary>
        public static string ReadFileToString(string filePath)        
        {            
            try            
            {                
                if (string.IsNullOrEmpty(filePath))                
                {                    
                    throw new ArgumentNullException("Filepath is empty");                
                }                
                
                if (!File.Exists(filePath))                
                {                    
                    throw new NullReferenceException("File is not exist path= ");                
                }
                else
                {
                    // FileShare.ReadWrite lets the read succeed while another process holds the
                    // file open for writing.
                    using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (BufferedStream bs = new BufferedStream(stream))
                        {
                            using (StreamReader streamReader = new StreamReader(bs))
                            {
                                var builder = new System.Text.StringBuilder();
                                string temp;
                                while ((temp = streamReader.ReadLine()) != null)
                                {
                                    builder.Append(temp);
                                }
                            
                                return builder.ToString();
                            }
                        }
                    }
                }
            }            
            catch            
            {                
            
            }            

            return null;
        }

        
        /// <summary>
        /// Write casheData to file
        /// </summary>
        public static bool WriteFileFromByte(byte[] data, string filePath)        
        {      
            bool result = false;
            try            
            {                
                // Null or empty data is routed through the catch below, which prints the message
                // and leaves the result false; no file is created in that case.
                if (data == null || data.Length == 0)                
                {                    
                    throw new ArgumentNullException("CasheData is null or empty");                
                }

                // FileMode.Create truncates an existing file, so earlier content is fully
                // replaced; the folder must already exist, or the call fails and returns false.
                using (FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))                
                {                    
                    BinaryWriter binaryWriter = new BinaryWriter(fileStream);                    
                    binaryWriter.Write(data);                    
                    binaryWriter.Flush();                    
                    // The result turns true only after the flush succeeds inside the using block.
                    result = true;
                }            
            }            
            catch (Exception e)            
            {                
                Console.WriteLine(e.Message);            
            }

            return result;
        }    
    }
}
