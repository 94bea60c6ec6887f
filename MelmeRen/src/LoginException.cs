using System;
using System.Windows.Forms;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Drawing.Imaging;
using CefSharp;
using System.Media;
using System.Net.NetworkInformation;

namespace MelmeRen
{
    /// <summary>
    /// Класс исключений для неудачного входа в систему.
    /// </summary>
    [Serializable]
    public class LoginException : Exception
    {
        /// <summary>
        /// The message is passed unchanged to the base Exception and becomes its Message.
        /// </summary>
        public LoginException(string msg) : base(msg) { }
    }
}
