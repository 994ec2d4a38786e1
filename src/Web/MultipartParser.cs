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
    internal partial class MultipartParser
    {
        private void UploadAndInstall(Stream stream, Encoding encoding)
        {
            this.IsFilePart = false;

            // The whole body: the boundary is its first line
            byte[] data = GetStreamBytes(stream);
            string content = encoding.GetString(data);

            int firstLineEnd = content.IndexOf("\r\n", StringComparison.Ordinal);
            if (firstLineEnd <= 0)
                return;
            string boundary = content.Substring(0, firstLineEnd);

            // The part's headers: Content-Disposition (name, filename) and Content-Type
            Match name = new Regex("(?<=\\bname=\")[^\"]*").Match(content);
            Match fileName = new Regex("(?<=filename=\")[^\"]*").Match(content);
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
            int startIndex = encoding.GetByteCount(content.Substring(0, headerEnd + 4));
            int endIndex = IndexOf(data, encoding.GetBytes("\r\n" + boundary), startIndex);
            if (endIndex < 0)
                endIndex = data.Length;
            int contentLength = endIndex - startIndex;

            byte[] fileData = new byte[contentLength];
            Buffer.BlockCopy(data, startIndex, fileData, 0, contentLength);
            this.Data = fileData;
            this.IsFilePart = true;
        }
    }
}
