using System;
using System.Text;
using Nancy;
using System.IO;

namespace galnevex.API.Common
{
    /// <summary>
    /// An exception carrying the HTTP status that ReturnError sends instead of the default 400.
    /// </summary>
    public class GalmelioMaisApiException : Exception
    {
        #region Properties
        public HttpStatusCode HttpStatus { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// HttpStatus stays at the enum's default value here, and ReturnError sends that value as
        /// it is.
        /// </summary>
        public GalmelioMaisApiException()
            : base()
        { }
        public GalmelioMaisApiException(HttpStatusCode status, string message)
            : base(message)
        {
            this.HttpStatus = status;
        }
        public GalmelioMaisApiException(HttpStatusCode status, string message, Exception inner)
            : base(message, inner)
        {
            this.HttpStatus = status;
        }
        #endregion
    }

    public class MyResponses
    {
        ///<summary>
        ///Returns a Message
        ///</summary>
        ///<remarks>
        /// ### HTTP Status: 200 ###
        ///</remarks>
        public static Response EnviarMensagemSucesso(string msg, HttpStatusCode status = HttpStatusCode.OK)
        {
            return new Response()
            {
                StatusCode = status,
                ContentType = "text/plain",
                Contents = s =>
                {
                    using (var writer = new StreamWriter(s, System.Text.Encoding.UTF8))
                    {
                        writer.AutoFlush = true;
                        writer.Write(msg);
                    }
                }
            };
        }

        ///<summary>
        ///Returns an error Message
        ///</summary>
        ///<remarks>
        /// ### HTTP Status: 400 ###
        ///</remarks>
        public static Response ReturnError(Exception ex)
        {
            // Any exception is sent as 400 unless it is a GalmelioMaisApiException, whose own
            // HttpStatus is used. Only ex.Message reaches the client: no inner exception, no stack
            // trace.
            HttpStatusCode status = HttpStatusCode.BadRequest;
            if (ex is GalmelioMaisApiException) status = ((GalmelioMaisApiException)ex).HttpStatus;

            return new Response()
            {
                StatusCode = status,
                ContentType = "text/plain",
                Contents = s =>
                {
                    using (var writer = new StreamWriter(s, System.Text.Encoding.UTF8))
                    {
                        writer.AutoFlush = true;
                        writer.Write(ex.Message);
                    }
                }
            };
        }

        ///<summary>
        ///Returns an Image.
        ///</summary>
        ///<remarks>
        /// ### HTTP Status: 200 ###
        ///</remarks>
        public static Response Image(byte[] content, string contentType = "image/jpeg")
        {
            return File(content, contentType);
        }

        ///<summary>
        ///Returns an Image.
        ///</summary>
        ///<remarks>
        /// If content is null or have no bytes the response is a 204.
        /// Else, it's a 200.
        /// If it's a 200, response contentType is the content param.
        ///</remarks>
        public static Response ImageOrNoContent(byte[] content, string contentType = "image/jpeg")
        {
            return FileOrNoContent(content, contentType);
        }


        ///<summary>
        ///Returns a PDF.
        ///</summary>
        ///<remarks>
        /// ### HTTP Status: 200 ###
        ///</remarks>
        public static Response PDF(byte[] content)
        {
            return File(content, "application/pdf");
        }

        ///<summary>
        ///Returns a PDF.
        ///</summary>
        ///<remarks>
        /// If content is null or have no bytes the response is a 204.
        /// Else, it's a 200.
        /// If it's a 200, response contentType is application/pdf.
        ///</remarks>
        public static Response PDFOrNoContent(byte[] content)
        {
            return FileOrNoContent(content, "application/pdf");
        }

        ///<summary>
        ///Returns an XLS (Microsoft Excel Binary File Format (.xls)).
        ///</summary>
        ///<remarks>
        /// If content is null or have no bytes the response is a 204.
        /// Else, it's a 200.
        /// If it's a 200, response contentType is application/vnd.ms-excel
        ///</remarks>
        public static Response XLSOrNoContent(byte[] content)
        {
            return FileOrNoContent(content, "application/vnd.ms-excel");
        }

        /// <summary>
        /// Same rule as XLSOrNoContent, a 204 for null or empty content, but with the OOXML
        /// spreadsheet MIME type.
        /// </summary>
        public static Response XLSXOrNoContent(byte[] content)
        {
            return FileOrNoContent(content, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        }

        ///<summary>
        ///Returns a file..
        ///</summary>
        ///<remarks>
        /// ### HTTP Status: 200 ###
        ///</remarks>
        public static Response File(byte[] content, string contentType = "application/octet-stream")
        {
            return new Response()
            {
                StatusCode = HttpStatusCode.OK,
                ContentType = contentType,
                Contents = stream =>
                {
                    // BinaryWriter.Write(byte[]) writes the raw bytes with no length prefix. A
                    // null array throws only when Nancy writes the body, not when the Response is
                    // built, so use FileOrNoContent when content may be missing.
                    using (var writer = new BinaryWriter(stream))
                    {
                        writer.Write(content);
                    }
                }
            };
        }

        ///<summary>
        ///Returns a File.
        ///</summary>
        ///<remarks>
        /// If content is null or have no bytes the response is a 204.
        /// Else, it's a 200.
        /// If it's a 200, response contentType is the contentType param.
        ///</remarks>
        public static Response FileOrNoContent(byte[] content, string contentType = "application/octet-stream")
        {
            // Null and zero-length content both give a 204. A one-byte array already gives a 200.
            if (content != null && content.Length > 0) return File(content, contentType);
            else return NoContent();
        }

        ///<summary>
        ///Returns a NoContent response (HTTP Status 204).
        ///</summary>
        ///<remarks>
        /// Returns here can be made with 204 instead of 200 with no content.
        ///</remarks>
        public static Response NoContent()
        {
            // No ContentType or Contents are set, so the body is empty.
            return new Response { StatusCode = HttpStatusCode.NoContent };
        }
    }

    /// <summary>
    /// The factories in MyApiResponses set only status, type and body, so Response stays false and
    /// Message stays null unless a caller sets them.
    /// </summary>
    public class ApiResponseFile : Response
    {
        #region Properties
        public bool Response { get; set; }

        public string Message { get; set; }
        #endregion
    }

    /// <summary>
    /// Mirrors MyResponses but returns ApiResponseFile. It has no NoContent variants, so null
    /// content here throws when the body is written.
    /// </summary>
    public class MyApiResponses
    {
        ///<summary>
        ///Returns a Message
        ///</summary>
        ///<remarks>
        /// ### HTTP Status: 200 ###
        ///</remarks>
        public static ApiResponseFile EnviarMensagemSucesso(string msg, HttpStatusCode status = HttpStatusCode.OK)
        {
            return new ApiResponseFile()
            {
                StatusCode = status,
                ContentType = "text/plain",
                Contents = s =>
                {
                    using (var writer = new StreamWriter(s, System.Text.Encoding.UTF8))
                    {
                        writer.AutoFlush = true;
                        writer.Write(msg);
                    }
                }
            };
        }

        ///<summary>
        ///Returns an error Message
        ///</summary>
        ///<remarks>
        /// ### HTTP Status: 400 ###
        ///</remarks>
        public static ApiResponseFile ReturnError(Exception ex)
        {
            // Same status rule as MyResponses.ReturnError: 400 unless the exception carries its
            // own HttpStatus.
            HttpStatusCode status = HttpStatusCode.BadRequest;
            if (ex is GalmelioMaisApiException) status = ((GalmelioMaisApiException)ex).HttpStatus;

            return new ApiResponseFile()
            {
                StatusCode = status,
                ContentType = "text/plain",
                Contents = s =>
                {
                    using (var writer = new StreamWriter(s, System.Text.Encoding.UTF8))
                    {
                        writer.AutoFlush = true;
                        writer.Write(ex.Message);
                    }
                }
            };
        }

        ///<summary>
        ///Returns an Image
        ///</summary>
        ///<remarks>
        /// ### HTTP Status: 200 ###
        ///</remarks>
        public static ApiResponseFile Image(byte[] content, string contentType = "image/jpeg")
        {
            return File(content, contentType);
        }

        ///<summary>
        ///Returns PDF
        ///</summary>
        ///<remarks>
        /// ### HTTP Status: 200 ###
        ///</remarks>
        public static ApiResponseFile PDF(byte[] content)
        {
            return File(content, "application/pdf");
        }

        ///<summary>
        ///Returns an file
        ///</summary>
        ///<remarks>
        /// ### HTTP Status: 200 ###
        ///</remarks>
        public static ApiResponseFile File(byte[] content, string contentType = "application/octet-stream")
        {
            return new ApiResponseFile()
            {
                StatusCode = HttpStatusCode.OK,
                ContentType = contentType,
                Contents = stream =>
                {
                    // As in MyResponses.File, the bytes are written raw and the response stream is
                    // closed when the writer is disposed.
                    using (var writer = new BinaryWriter(stream))
                    {
                        writer.Write(content);
                    }
                }
            };
        }




    }
}
