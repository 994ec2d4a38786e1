using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace elnoTo.Web
{
    /// <summary>
    /// Reads the first part of a multipart/form-data body (an upload, WebServer's SetCustomArtwork PUT): the field's
    /// name, the file name and the bytes of the file.
    /// </summary>
    internal class MultipartParser
    {
        #region Properties

        public bool IsFilePart { get; private set; }

        public string FieldName { get; private set; }

        public string FileName { get; private set; }

        public byte[] Data { get; private set; }
        #endregion

        public MultipartParser(Stream stream)
        {
            // UTF-8 is used when no encoding is given.
            Parse(stream, Encoding.UTF8);
        }

        public MultipartParser(Stream stream, Encoding encoding)
        {
            Parse(stream, encoding);
        }

        private void Parse(Stream stream, Encoding encoding)
        {
            this.IsFilePart = false;

            // The whole body: the boundary is its first line
            byte[] data = GetStreamBytes(stream);
            // The body is decoded only to find the headers; the file's bytes are copied from the
            // raw array.
            string content = encoding.GetString(data);

            int firstLineEnd = content.IndexOf("\r\n", StringComparison.Ordinal);
            // With no CRLF, or an empty first line, nothing is set and IsFilePart stays false.
            if (firstLineEnd <= 0)
                return;
            string boundary = content.Substring(0, firstLineEnd);

            // The part's headers: Content-Disposition (name, filename) and Content-Type
            Match name = new Regex("(?<=\\bname=\")[^\"]*").Match(content);
            Match fileName = new Regex("(?<=filename=\")[^\"]*").Match(content);
            // The Content-Type match needs the blank line after it. Without a filename or a
            // Content-Type, FileName and Data stay null.
            Match contentType = new Regex("(?<=Content-Type:)(.*?)(?=\\r\\n\\r\\n)").Match(content);
            if (name.Success)
                this.FieldName = name.Value.Trim();
            if (!fileName.Success || !contentType.Success)
                return;
            this.FileName = fileName.Value.Trim();

            // The file's bytes run from the blank line after the headers to the next boundary
            int headerEnd = content.IndexOf("\r\n\r\n", contentType.Index, StringComparison.Ordinal);
            if (headerEnd < 0)
                return;
            // The text before the data, re-encoded, gives its byte offset: 120 characters of ASCII
            // headers put the data at byte 120.
            int startIndex = encoding.GetByteCount(content.Substring(0, headerEnd + 4));
            // The data ends at the CRLF before the next boundary; if no boundary follows, the rest
            // of the body is taken.
            int endIndex = IndexOf(data, encoding.GetBytes("\r\n" + boundary), startIndex);
            if (endIndex < 0)
                endIndex = data.Length;
            int contentLength = endIndex - startIndex;

            byte[] fileData = new byte[contentLength];
            Buffer.BlockCopy(data, startIndex, fileData, 0, contentLength);
            this.Data = fileData;
            this.IsFilePart = true;
        }

        #region Locals

        /// <summary>
        /// Returns the first index at or after startIndex where search occurs, or -1. search must
        /// not be empty. After a mismatch the scan restarts at the next occurrence of the first
        /// byte, so overlapping candidates are still tried.
        /// </summary>
        private int IndexOf(byte[] toSearch, byte[] search, int startIndex)
        {
            int matched = 0;

            // Find the first starting byte
            int i = Array.IndexOf(toSearch, search[0], startIndex);
            if (i == -1)
                return -1;

            while (i + matched < toSearch.Length)
            {
                // Byte by byte check each byte following the base byte
                if (toSearch[i + matched] == search[matched])
                {
                    matched++;

                    // Success!!! All bytes matched
                    if (matched == search.Length)
                        return i;
                }
                else
                {
                    // Stop current search, move on to the next base character in the toSearch data
                    i = Array.IndexOf(toSearch, search[0], i + 1);
                    if (i == -1) return -1;
                    matched = 0;
                }
            }

            // No Results
            return -1;
        }

        private byte[] GetStreamBytes(Stream stream)
        {
            // Reads to the end of the stream in 32 KiB chunks, so the whole body is held in
            // memory.
            const int chunkSize = 32768;
            var reader = new byte[chunkSize];
            using (var ms = new MemoryStream())
            {
                // Read each chunk from the stream
                int readBytes;
                while ((readBytes = stream.Read(reader, 0, reader.Length)) > 0)
                {
                    // Write each chunk out to a memory stream
                    ms.Write(reader, 0, readBytes);
                }

                // Success
                return ms.ToArray();
            }
        }
        #endregion Locals
    }
}
