/*
 * Holds the metadata of one stored file: ids, name, title, type, extension, size, dimensions, hash
 * and creation fields. SendMailHandler and TemplateTokenHandler parse a submitted file field's
 * JSON value into a list of these, using FileId to resolve or link each file and FileName as link
 * text.
 */
using System;

namespace NorteNor.FormBuilder.Controller
{
   public class DnnFileStorage
    {
        
        public Boolean IsEnabled { get; set; }
        
        public Int32 CreatedByUserID { get; set; }
        
        public DateTime CreatedOnDate { get; set; }
        
        public String ContentType { get; set; }
        
        public String Extension { get; set; }
        
        public Int32 FileId { get; set; }
        
        public String FileName { get; set; }
        
        public Int32 FolderId { get; set; }
        
        public Int32 Height { get; set; }
        
        public String SHA1Hash { get; set; }
        
        public Int32 Size { get; set; }
        
        public Int32 Width { get; set; }
        
        public String Title { get; set; }
        
        public String Description { get; set; }
    }
}
