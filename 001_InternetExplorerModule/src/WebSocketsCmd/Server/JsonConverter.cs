/*
 * Converts between objects, JSON text, Base64 and byte arrays, mostly by passing data through
 * uniquely named files in the system temp folder. Serialization and deserialization first try an
 * in-memory Newtonsoft.Json call. They fall back to streaming through a temp file only when the
 * caught exception's message contains "Out of memory". EncodeBase64 writes the bytes to one temp
 * file, has Encode stream them through ToBase64Transform into a second file, then reads that text
 * back. Failures are logged with Utils.LOG and returned as null or default(T). Encode and
 * DeserializeIEnumerableOf have no catch of their own, so their exceptions reach the caller.
 */
namespace WebSocketsCmd.Server;

using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using PrivoRio.Common;

public class JsonConverter
{
    /// <summary>
    /// Returns the JSON for obj, or null when serialization fails. Only an out-of-memory message
    /// starts the file fallback, so any other serialization error yields null at once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string ConvertObjectToJsonString(object obj)
    {
        string output = null;
        try
        {
            output = JsonConvert.SerializeObject(obj);
        }
        catch (Exception exception)
        {
            Utils.LOG("JsonConverter_ConvertObjectToJsonString", exception.Message);
            if (exception.Message.Contains("Out of memory"))
            {
                // Starts as null so the File.Exists check below still runs if building the path
                // throws; File.Exists returns false for null.
                string tempFilePath = null;
                try
                {
                    // A fresh Guid name plus FileMode.CreateNew means an existing file is never
                    // overwritten; a name clash throws instead.
                    tempFilePath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".txt";
                    using (FileStream outputStream = File.Open(tempFilePath, FileMode.CreateNew))
                    {
                        using (StreamWriter writeStream = new StreamWriter(outputStream))
                        {
                            using (Newtonsoft.Json.JsonTextWriter writer = new Newtonsoft.Json.JsonTextWriter(writeStream))
                            {
                                JsonSerializer serializer = new JsonSerializer();
                                serializer.Serialize(writer, obj);
                                writeStream.Close();
                            }
                        }
                    }
                    // The file is read only after the using blocks have closed the stream, so the
                    // returned string holds everything that was written.
                    output = File.ReadAllText(tempFilePath);
                }
                catch (Exception e)
                {
                    Utils.LOG("JsonConverter_ConvertObjectToJsonString", e.Message);
                }
                // Cleanup runs whether the fallback succeeded or failed.
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
        }
        // Runs on every path, after success and after failure.
        GC.Collect();
        return output;
    }

    /// <summary>
    /// Returns default(T) (null for reference types, zero for numbers) when parsing fails for a
    /// reason other than out-of-memory, or when the fallback also fails.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public T ConvertStringToObject<T>(string text)
    {
        try
        {
            T result = JsonConvert.DeserializeObject<T>(text);
            GC.Collect();
            return result;
        }
        catch (Exception ex)
        {
            Utils.LOG("JsonConverter_ConvertStringToObject", ex.Message);
            if (ex.Message.Contains("Out of memory"))
            {
                string tempFilePath = null;
                try
                {
                    tempFilePath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".txt";
                    // The fallback writes the text back out and deserializes from a stream.
                    File.WriteAllText(tempFilePath, text);
                    T result;
                    using (FileStream stream = new FileStream(tempFilePath, FileMode.Open, FileAccess.Read))
                    {
                        using (StreamReader readStream = new StreamReader(stream))
                        {
                            using (JsonTextReader reader = new JsonTextReader(readStream))
                            {
                                JsonSerializer serializer = new JsonSerializer();
                                // Set only in the fallback path, so a JSON null leaves the member
                                // at its initial value here but not in the first attempt.
                                serializer.NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore;
                                result = serializer.Deserialize<T>(reader);
                            }
                        }
                    }
                    // Deletes the file before returning on success; the check after the catch
                    // covers the failure path.
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                    GC.Collect();
                    return result;
                }
                catch (Exception e)
                {
                    Utils.LOG("JsonConverter_ConvertStringToObject", e.Message);
                }
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
        }
        GC.Collect();
        return default(T);
    }

    /// <summary>
    /// Lazily reads filePath and yields one T for each StartObject token reached. Deserialize
    /// consumes the whole object, so objects nested inside it are not yielded separately: [
    /// {"a":{"b":1}}, {"a":2} ] yields two items. The file opens only when enumeration starts and
    /// stays open until enumeration ends or the enumerator is disposed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IEnumerable<T> DeserializeIEnumerableOf<T>(string filePath)
        where T : class
    {
        using (var reader = new StreamReader(filePath))
        using (var jsonTextReader = new JsonTextReader(reader))
        {
            var serializer = JsonSerializer.Create();

            while (jsonTextReader.Read())
            {
                if (jsonTextReader.TokenType == JsonToken.StartObject)
                {
                    var o = serializer.Deserialize<T>(jsonTextReader);
                    yield return o;
                }
            }
        }
    }

    /// <summary>
    /// Returns null for invalid Base64, since the transform's exception is caught and logged. For
    /// example "QUJD" decodes to the bytes 65, 66, 67.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] DecodeBase64(string input)
    {
        // Create memory stream and write encoded string to it.
        byte[] output = null;
        try
        {
            using (MemoryStream memoryStream = new MemoryStream())
            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, new FromBase64Transform(), CryptoStreamMode.Write))
            using (StreamWriter writer = new StreamWriter(cryptoStream))
            {
                writer.Write(input);
                writer.Flush();

                // Read inside the using blocks, after Flush has pushed the StreamWriter's buffered
                // characters into the CryptoStream.
                output = memoryStream.ToArray();
            }
        }
        catch (Exception exception)
        {
            Utils.LOG("WebSocketServer_DecodeBase64", exception.Message);
        }

        return output;
    }

    /// <summary>
    /// Streams the file in 4096-byte chunks; ToBase64Transform turns every 3 bytes into 4
    /// characters. A 10-byte file gives 12 characters for the first 9 bytes plus 4 for the last
    /// byte with "==" padding, 16 in all.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Encode(string inFileName, string outFileName)
    {
        var base64 = new ToBase64Transform();

        using (FileStream fs = File.OpenRead(inFileName))
        using (FileStream os = File.Create(outFileName))
        using (CryptoStream cs = new CryptoStream(os, base64, CryptoStreamMode.Write))
        {
            byte[] buffer = new byte[4096];
            int read;
            while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
            {
                cs.Write(buffer, 0, read);
            }
            // Emits the 1 or 2 leftover bytes at the end as a padded 4-character group.
            cs.FlushFinalBlock();
        }
    }

    /// <summary>
    /// Returns the Base64 text of input, or null if any step throws.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string EncodeBase64(byte[] input)
    {
        string operationFilePath = null;
        string tempEncodedFilePath = null;
        try
        {
            operationFilePath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".txt";
            tempEncodedFilePath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".txt";
            FileUtils.WriteFileFromByte(input, operationFilePath);
            Encode(operationFilePath, tempEncodedFilePath);
            string result = File.ReadAllText(tempEncodedFilePath);
            // Clears only this method's reference; the caller's array is still reachable through
            // the caller's own variable.
            input = null;
            if (File.Exists(operationFilePath))
            {
                File.Delete(operationFilePath);
            }
            if (File.Exists(tempEncodedFilePath))
            {
                File.Delete(tempEncodedFilePath);
            }
            GC.Collect();
            return result;
        }
        catch (Exception ex)
        {
            Utils.LOG("JsonConverter_EncodeBase64", ex.Message);
        }
        return null;
    }

    /// <summary>
    /// StreamReader detects a byte-order mark and otherwise reads the bytes as UTF-8. It returns
    /// null on failure, and the temp file is deleted either way.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Bytes2String(byte[] input)
    {
        string tempFilePath = null;
        string result = null;
        try
        {
            tempFilePath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".txt";
            FileUtils.WriteFileFromByte(input, tempFilePath);
            using (StreamReader reader = new StreamReader(tempFilePath))
            {
                // ReadToEnd keeps the line breaks, so "a\r\nb" stays "a\r\nb".
                result = reader.ReadToEnd();
            }
        }
        catch (Exception exception)
        {
            Utils.LOG("JsonConverter_Bytes2String", exception.Message);
        }
        if (File.Exists(tempFilePath))
        {
            File.Delete(tempFilePath);
        }
        return result;
    }
    
    [MethodImpl(MethodImplOptions.NoInlining)]
    public byte[] String2Bytes(string input)
    {
        string operationFilePath = null;
        byte[] result = null;
        try
        {
            operationFilePath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".txt";
            // WriteAllText without an encoding writes UTF-8 without a byte-order mark, so "é"
            // becomes two bytes in the result.
            File.WriteAllText(operationFilePath, input);
            result = FileUtils.ReadFileToByte(operationFilePath);
        }
        catch (Exception exception)
        {
            Utils.LOG("JsonConverter_Bytes2String", exception.Message);
        }
        if (File.Exists(operationFilePath))
        {
            File.Delete(operationFilePath);
        }
        return result;
    }
}
