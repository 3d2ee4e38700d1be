/*
 * Bundles what a record detail view needs. Elements and RecordItem start non-null, while
 * RecordDatas and Configs stay null until assigned.
 */
using System.Collections.Generic;
using NorteNor.FormBuilder.Controller;

namespace NorteNor.FormBuilder.Models
{
    public class RecordDetailsUIOutput
    {
        public int FormId { get; set; }
        public List<ElementItem> Elements { get; set; } = new List<ElementItem>();
        public List<RecordDataUIOutput> RecordDatas { get; set; }

        public RecordUIOutput RecordItem { get; set; } = new RecordUIOutput();
        public Dictionary<string, string> Configs { get; set; }
    }
}
