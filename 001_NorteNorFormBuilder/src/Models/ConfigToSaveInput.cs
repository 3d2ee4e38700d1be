/*
 * Posted key/value configuration settings, starting empty rather than null.
 */
using System.Collections.Generic;

namespace NorteNor.FormBuilder.Models
{
    public class ConfigToSaveInput
    {
        public Dictionary<string, string> Configs { get; set; } = new Dictionary<string, string>();

    }
}
