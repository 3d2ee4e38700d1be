/*
 * Holds a record's creation time, URLs, user agent and IP address. It also registers a Mapster
 * mapping from RecordModel that fills these fields.
 */
using System;
using System.Web;
using System.Web.UI;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;
using DotNetNuke.Framework;
using NorteNor.FormBuilder.Components;
using Mapster;

namespace NorteNor.FormBuilder.Controller
{
    public class RecordDataExcelOutput : IRegister
    {
        public DateTime CreatedTime { get; set; }
        public string FormUrl { get; set; }
        public string ReferringUrl { get; set; }
        public string UserAgent { get; set; }
        public string IpAddress { get; set; }

        public void Register(TypeAdapterConfig config)
        {
            config.ForType<RecordModel, RecordDataExcelOutput>()
                .Map(dest => dest.CreatedTime, src => src.CreatedTime.ToLocalTime())
                ;
        }

    }
}
