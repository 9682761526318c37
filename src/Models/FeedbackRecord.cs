using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace RenraTo.Models
{
    // Model to hold feedback form data
    public class FeedbackRecord
    {
        // Timestamp when feedback submitted
        public string TimeStemp { get; set; } = string.Empty;

        // Customer ID and Name
        public string Customer_ID_Name { get; set; } = string.Empty;

        // User's description/issue
        public string Description { get; set; } = string.Empty;

        // User's email address
        public string Email { get; set; } = string.Empty;

        // Software version information
        public string Software_version { get; set; } = string.Empty;

        /// <summary>
        /// Separate from Software_version. Both default to empty, so an unset value reads as ""
        /// rather than null.
        /// </summary>
        public string Version { get; set; } = string.Empty;

        // List of uploaded files/attachments from user
        public List<IFormFile> Attachments { get; set; } = new List<IFormFile>();

        // Link for uploaded attachments
        public string? Attachmentslink { get; set; }



    } // class

} // namespace
