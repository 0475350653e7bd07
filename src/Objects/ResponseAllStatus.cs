/*
 * Response envelope carrying a command, a type string and the admin page data.
 */
using System;
using System.Web.Script.Serialization;

namespace ObviVo.Objects
{
    public class ResponseAllStatus
    {
        public string Command { get; set; }
        public string Type { get; set; }

        public AdminPageInfo adminPageInfoCollection { get; set; }

    }
}
