using DrameTia.Settings;
using System.Threading;

namespace DrameTia.JSONDataOutput
{
    public static class MultiThread
    {
        public class PostParams
        {
            public string postUrl;
            public string json;
            public Thread callingThread;
            public int records;
            public Office CurrentOffice;
            public bool result;
        }

        /// <summary>
        /// Posts one page on its own thread. A page the server took counts its records as sent;
        /// a refused one counts them as sending errors, and one error.
        /// </summary>
        public static void MultiThreadPostThead(object parameters)
        {
            var page = (PostParams)parameters;
            string response = PostJsonToServer.PostJSONData(page.postUrl, page.json, 1, page.CurrentOffice?.id ?? 1);
            page.result = response == "OK";
            if (page.result)
            {
                Interlocked.Add(ref Config.RecordsSent, page.records);
            }
            else
            {
                Interlocked.Add(ref Config.RecordsSentErrors, page.records);
                Interlocked.Increment(ref Config.ErrorCount);
                Program.WriteLine("Page for " + page.postUrl + " was refused: " + response, false, 1);
            }
            Scheduling.LastPostJSON = System.DateTime.Now;
        }
    }
}
