/*
 * Parses a JSON reply into a version id from "vid" and a status from "status": the exact,
 * case-sensitive strings "update" and "expired" map to their Status values, and any other string
 * gives Status.OK.
 */
using System.Windows;

using SimpleJson;

namespace PhotoBeamer
{
    public class ApplicationVersionInfo
    {
        public string CurrentVid { get; private set; }
        public Status CurrentStatus { get; private set; }

        public ApplicationVersionInfo(string json)
        {
            var jsonObj     = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(json);
            this.CurrentVid = (string)jsonObj["vid"];
            string status   = (string)jsonObj["status"];

            if (status.Equals("update"))       { this.CurrentStatus = Status.UPDATE;  return; }
            if (status.Equals("expired"))      { this.CurrentStatus = Status.EXPIRED; return; }
            this.CurrentStatus = Status.OK;
        }
    }
}
