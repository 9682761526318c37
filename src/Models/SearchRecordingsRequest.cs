using System.Collections.Generic;

namespace RenraTo.Models
{
    public class SearchRecordingsRequest
    {
        /// <summary>
        /// Both lists start empty, so they are never null unless null is assigned.
        /// </summary>
        public List<string> deviceIds { get; set; } = new();  // device identifiers (no connection reference)
        public List<int> Channel { get; set; } = new();       // channels to search
        public string BeginTime { get; set; }               // TG start
        public string EndTime { get; set; }                 // TG end
        public string ReqType { get; set; }                 // request type
        public string Eventtype { get; set; }
    }
}
