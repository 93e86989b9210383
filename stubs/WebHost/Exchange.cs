// Stand-in for IIS: one HTTP request and its answer, carried between the listener and the ASP.NET application domain.
using System;
using System.Collections.Generic;

namespace WebHost
{
    /// <summary>
    /// Запрос HTTP и ответ на него, передаваемые между слушателем и доменом приложения ASP.NET.
    /// </summary>
    [Serializable]
    public class Exchange
    {
        public string Verb;
        public string Path;
        public string Query;
        public string Protocol;
        public string RemoteAddress;
        public int LocalPort;
        public List<KeyValuePair<string, string>> RequestHeaders = new List<KeyValuePair<string, string>>();
        public byte[] RequestBody;

        public int Status = 200;
        public string StatusDescription = "OK";
        public List<KeyValuePair<string, string>> ResponseHeaders = new List<KeyValuePair<string, string>>();
        public byte[] ResponseBody;
    }
}
