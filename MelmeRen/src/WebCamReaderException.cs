using System;

namespace MelmeRen
{
    /// <summary>
    /// Thrown by WebCamReader when the camera can't be used. MessageType tells the callers whether
    /// the message is shown as a warning (WARNING = 0) or as an error (ERROR = 1).
    /// </summary>
    [Serializable]
    public class WebCamReaderException : Exception
    {
        public enum ErrorType { WARNING = 0, ERROR = 1 }

        private ErrorType messageType;

        public ErrorType MessageType
        {
            get { return messageType; }
        }

        public WebCamReaderException(string message, int messageType) : base(message)
        {
            this.messageType = (ErrorType)messageType;
        }
    }
}
