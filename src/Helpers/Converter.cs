/*
 * Turns multipart HTTP content into the program's HttpPostedFile objects and raw bytes. Each
 * StreamContent part is read synchronously by waiting on ReadAsStreamAsync. A part counts as a
 * file when its Content-Disposition carries a file name, and the quotes around the name are
 * trimmed. ConvertToFile keeps one file plus named form values as byte properties, while
 * ConvertToFiles collects every file part and ignores form values. ReadToEnd reads a stream into
 * an array that grows as needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Renmenex.ContentUpdate.CUBusinessLogic;
using Renmenex.ContentUpdate;


namespace WSDocumentManager.Helpers
{
    public class Converter
    {

        
        /// <summary>
        /// Reads all remaining bytes from a stream.
        /// </summary>
        /// <param name="stream">The stream of a httppostedfile object</param>
        /// <returns>byte[] containing the bytes from the stream</returns>
        public static byte[] ReadToEnd(System.IO.Stream stream)
        {
            // Reading starts at the stream's current position, not at its beginning.
            long originalPosition = stream.Position;

            byte[] readBuffer = new byte[4096];

            int totalBytesRead = 0;
            int bytesRead;

            // Each read fills only the space still free in the buffer, so the loop ends once Read
            // returns 0.
            while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
            {
                totalBytesRead += bytesRead;

                // When the buffer is full, one extra byte is read to tell the end of the stream
                // from a longer stream before the buffer is doubled.
                if (totalBytesRead == readBuffer.Length)
                {
                    int nextByte = stream.ReadByte();
                    if (nextByte != -1)
                    {
                        // For a 5000-byte stream the first 4096 bytes fill the buffer, and byte
                        // 4097 triggers growth to 8192 with a total of 4097. The next read adds
                        // 903 more, and the final trim copies exactly 5000 bytes.
                        byte[] temp = new byte[readBuffer.Length * 2];
                        Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
                        Buffer.SetByte(temp, totalBytesRead, (byte)nextByte);
                        readBuffer = temp;
                        totalBytesRead++;
                    }
                }
            }

            // When the stream length is exactly the buffer size, as with 4096 bytes, the buffer is
            // returned without a copy; an empty stream yields an empty array.
            byte[] buffer = readBuffer;
            if (readBuffer.Length != totalBytesRead)
            {
                buffer = new byte[totalBytesRead];
                Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
            }
         
            return buffer;
        }



        /// <summary>
        /// Converts a collection of HttpContent to HttpPostedFile.
        /// </summary>
        /// <param name="parts">HttpMessageContent returned from a service call</param>
        /// <returns>HttpPostedFile</returns>
        public static HttpPostedFile ConvertToFile(IEnumerable<HttpContent> parts)
        {
            HttpPostedFile httpPostedFile = new HttpPostedFile();

            // Parts that are not StreamContent are skipped.
            if (parts.Any()) 
            { 
                for(int contentIndex = 0; contentIndex < parts.Count(); contentIndex++)
                {

                    var content = parts.ElementAt(contentIndex) as StreamContent;


                    if (content != null)
                    {
                        Task<Stream> dataStream = content.ReadAsStreamAsync();
                        dataStream.Wait();
                        var stream = dataStream.Result;


                        // If several parts carry file names, each overwrites the previous one, so
                        // only the last file survives.
                        if (!String.IsNullOrEmpty(content.Headers.ContentDisposition.FileName))
                        {

                            // Trims the surrounding quotes, so "\"report.pdf\"" becomes
                            // "report.pdf".
                            httpPostedFile.FileName = content.Headers.ContentDisposition.FileName.Trim(new char[] { '"' });
                            httpPostedFile.ContentType = content.Headers.ContentType.MediaType;
                            // The stream itself is kept, not copied, so it must be read before the
                            // content is disposed.
                            httpPostedFile.ContentLength = (int)content.Headers.ContentLength;
                            httpPostedFile.InputStream = stream;

                        }
                        else
                        {
                            // Form fields keep their whole value as bytes; a field whose trimmed
                            // name is empty is dropped.
                            string parameterName = content.Headers.ContentDisposition.Name.Trim(new char[] { '"' });
                            if (!String.IsNullOrEmpty(parameterName))
                            {
                                httpPostedFile.Properties.Add(new HttpPostedFileProperty()
                                {
                                    Name = parameterName,
                                    Value = Converter.ReadToEnd(stream)
                                });
                            }
                        }
                    }
                }
            }



            return httpPostedFile;
        }




        /// <summary>
        /// This method creates a list of HttpPostedFiles based on the given HttpContents.
        /// </summary>
        /// <param name="parts"></param>
        /// <returns>A list of all found HttpPostedFile</returns>
        public static List<HttpPostedFile> ConvertToFiles(IEnumerable<HttpContent> parts)
        {
            List<HttpPostedFile> files = new List<HttpPostedFile>();
            if (parts.Any())
            {
                // file persists across iterations, so a non-file part leaves it pointing at the
                // last file part seen.
                HttpPostedFile file = new HttpPostedFile();
                for (int contentIndex = 0; contentIndex < parts.Count(); contentIndex++)
                {

                    var content = parts.ElementAt(contentIndex) as StreamContent;


                    if (content != null)
                    {
                        Task<Stream> dataStream = content.ReadAsStreamAsync();
                        dataStream.Wait();
                        var stream = dataStream.Result;


                        if (!String.IsNullOrEmpty(content.Headers.ContentDisposition.FileName))
                        {
                            file = new HttpPostedFile();
                            file.FileName = content.Headers.ContentDisposition.FileName.Trim(new char[] { '"' });
                            file.ContentType = content.Headers.ContentType.MediaType;
                            file.ContentLength = (int)content.Headers.ContentLength;
                            file.InputStream = stream;
                        }
                        // The Contains check stops the same file object from being added again
                        // when a later part reuses it; parts before the first file have an empty
                        // FileName and add nothing.
                        if (!String.IsNullOrEmpty(file.FileName) && !files.Contains(file))
                        {
                            files.Add(file);
                        }
                    }
                }
            }
            return files;
        }

    }
}
