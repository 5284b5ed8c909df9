/*
 * Converts objects to and from JSON with Newtonsoft.Json, converts between bytes and Base64, and
 * converts between bytes and text. The JSON methods first try the in-memory call. If that throws
 * with a message containing "buffer size", they stream the data through a temporary file instead.
 * The Base64 encoding and byte/text conversions also go through GUID-named files in the temp
 * folder, which are deleted afterwards. Most methods log failures through Utils.LOG and return
 * null or default rather than throwing. Encode and DeserializeIEnumerableOf let exceptions
 * propagate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using PrivoRio.Common;

namespace WebSocketsCmd.Server
{
    public class JsonConverter
    {
        /// <summary>
        /// Returns the JSON text, or null if serialization fails and the file fallback is not tried
        /// or also fails.
        /// </summary>
        public string ConvertObjectToJsonString(object obj)
        {
            string result = null;

            try
            {
                result = JsonConvert.SerializeObject(obj);
            }

            catch (Exception ex)
            {
                Utils.LOG("JsonConverter.ConvertObjectToJsonString", ex.Message);

                // Only this message triggers the file fallback; any other exception leaves result
                // null.
                if (ex.Message.Contains("buffer size"))
                {
                    string fileTmp = null;
                    try
                    {
                        // A GUID name keeps concurrent calls apart, and FileMode.CreateNew throws
                        // rather than overwrite an existing file.
                        fileTmp = Path.GetTempPath() + Guid.NewGuid().ToString() + ".json";

                        using (var fs = File.Open(fileTmp, FileMode.CreateNew))
                        using (var sw = new StreamWriter(fs))
                        using (var writer = new JsonTextWriter(sw))
                        {
                            var serialize = new JsonSerializer();
                            serialize.Serialize(writer, obj);
                            sw.Close();
                        }

                        result = File.ReadAllText(fileTmp);
                    }

                    catch (Exception ex1)
                    {
                        Utils.LOG("JsonConverter.ConvertObjectToJsonString", ex1.Message);
                    }

                    // This runs whether or not the fallback succeeded. If building the path threw,
                    // fileTmp is still null, and File.Exists(null) returns false.
                    if (File.Exists(fileTmp))
                    {
                        File.Delete(fileTmp);
                    }
                }

            }

            // This runs on every path, including a null result.
            GC.Collect();
            return result;
        }

        /// <summary>
        /// On failure this returns default(T), which is null for reference types and 0 for an int.
        /// </summary>
        public T ConvertStringToObject<T>(string text)
        {
            try
            {
                var result = JsonConvert.DeserializeObject<T>(text);
                GC.Collect();

                return result;
            }

            catch (Exception ex)
            {
                Utils.LOG("JsonConverter.ConvertStringToObject", ex.Message);

                if (ex.Message.Contains("buffer size"))
                {
                    string fileTmp = null;
                    try
                    {
                        fileTmp = Path.GetTempPath() + Guid.NewGuid().ToString() + ".json";

                        File.WriteAllText(fileTmp, text);

                        T ob;

                        using (var fs = new FileStream(fileTmp, FileMode.Open, FileAccess.Read))
                        using (var sr = new StreamReader(fs))
                        using (var reader = new JsonTextReader(sr))
                        {
                            var serializer = new JsonSerializer();
                            // Null handling is set only on this fallback path, so the two paths
                            // can differ in how they treat null members.
                            serializer.NullValueHandling = NullValueHandling.Ignore;

                            ob = serializer.Deserialize<T>(reader);
                        }

                        // The return below exits before the cleanup after the catch, so the file
                        // has to be removed here on success.
                        if (File.Exists(fileTmp))
                        {
                            File.Delete(fileTmp);
                        }

                        GC.Collect();

                        return ob;
                    }

                    catch (Exception ex1)
                    {
                        Utils.LOG("JsonConverter.ConvertStringToObject", ex1.Message);
                    }

                    if (File.Exists(fileTmp))
                    {
                        File.Delete(fileTmp);
                    }
                }
            }

            GC.Collect();

            return default(T);
        }

        /// <summary>
        /// This is a lazy iterator: the file is opened on the first MoveNext and stays open until
        /// enumeration ends or is disposed. Each StartObject token is deserialized as one T, so
        /// "[{..},{..}]" yields two items. Deserialize consumes the whole object, so nested objects
        /// are not yielded separately.
        /// </summary>
        public static IEnumerable<T> DeserializeIEnumerableOf<T>(string filePath) where T : class
        {
            using (var stream = new StreamReader(filePath))
            using (var reader = new JsonTextReader(stream))
            {
                var serializer = JsonSerializer.Create();

                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.StartObject)
                    {
                        var item = serializer.Deserialize<T>(reader);
                        yield return item;
                    }
                }
            }
        }


        // Convert an input string to a byte array.
        public byte[] DecodeBase64(string input)
        {
            // The method returns null if decoding throws.
            byte[] decOutput = null;
            try
            {
                using (var memDec = new MemoryStream())
                {
                    using (
                        var b64Dec = new CryptoStream(memDec, new FromBase64Transform(), CryptoStreamMode.Write)
                    )
                    using (var sw = new StreamWriter(b64Dec))
                    {
                        sw.Write(input);
                        sw.Flush();

                        decOutput = memDec.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("JsonConverter.DecodeBase64", ex.Message);
            }

            return decOutput;
        }

        /// <summary>
        /// Streams the file through ToBase64Transform in 4096-byte chunks. Exceptions reach the
        /// caller.
        /// </summary>
        public void Encode(string inFileName, string outFileName)
        {
            var tr = new ToBase64Transform();

            using (var inFile = File.OpenRead(inFileName))
            using (var outFile = File.Create(outFileName))
            using (var cs = new CryptoStream(outFile, tr, CryptoStreamMode.Write))
            {
                var buffer = new byte[4096];
                int read;

                while ((read = inFile.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cs.Write(buffer, 0, read);
                }

                // This writes the final partial group with padding. For example, 4 input bytes
                // become "xxxx" plus "xx==", 8 characters in all.
                cs.FlushFinalBlock();
            }
        }

        // Encodes an array of bytes into a string.
        public string EncodeBase64(byte[] input)
        {
            try
            {
                // Each call gets two distinct temporary names, one for the raw bytes and one for
                // the Base64 text.
                var inFileName = Path.GetTempPath() + Guid.NewGuid() + ".raw";
                var outFileName = Path.GetTempPath() + Guid.NewGuid() + ".txt";

                FileUtils.WriteFileFromByte(input, inFileName);

                Encode(inFileName, outFileName);

                var encOutput = File.ReadAllText(outFileName);

                // This clears only the local parameter; the caller's array reference is
                // unaffected.
                input = null;

                if (File.Exists(inFileName))
                {
                    File.Delete(inFileName);
                }
                if (File.Exists(outFileName))
                {
                    File.Delete(outFileName);
                }

                GC.Collect();

                return encOutput;
            }
            catch (Exception ex)
            {
                Utils.LOG("JsonConverter.EncodeBase64", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Writes the bytes to a temporary file and reads them back as text. Returns null if any
        /// step throws.
        /// </summary>
        public string Bytes2String(byte[] input)
        {
            string strFile = null;
            string result = null;

            try
            {
                strFile = Path.GetTempPath() + Guid.NewGuid().ToString() + ".raw";
                FileUtils.WriteFileFromByte(input, strFile);

                using (var sr = new StreamReader(strFile))
                {
                    // ReadToEnd keeps the line breaks, so "a\r\nb" stays "a\r\nb"; the text is
                    // decoded by StreamReader's default detection.
                    result = sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("JsonConverter.Bytes2String", ex.Message);
            }

            // Cleanup sits after the catch, so it runs on both success and failure.
            if (File.Exists(strFile))
            {
                File.Delete(strFile);
            }

            return result;
        }

        /// <summary>
        /// File.WriteAllText writes UTF-8 without a byte-order mark, so "é" comes back as the two
        /// bytes 0xC3 0xA9. Returns null on failure.
        /// </summary>
        public byte[] String2Bytes(string input)
        {
            string strFile = null;
            byte[] bytes = null;

            try
            {
                strFile = Path.GetTempPath() + Guid.NewGuid().ToString() + ".raw";
                File.WriteAllText(strFile, input);
                bytes = FileUtils.ReadFileToByte(strFile);
            }
            catch (Exception ex)
            {
                Utils.LOG("JsonConverter.Bytes2String", ex.Message);
            }

            if (File.Exists(strFile))
            {
                File.Delete(strFile);
            }


            return bytes;
        }


    }

}
