/*
 * Declares the stored records of the form builder: forms, per-form name and value settings,
 * submitted records with their name and value data rows, field definitions and mail templates. DNN
 * data attributes map each class to its table with Id as primary key, cache it under its own key
 * for 20 minutes at normal priority, and scope it by PortalId; the field definitions are scoped by
 * ModuleId instead. Every constructor starts Id at -1. Classes implementing Mapster's IRegister
 * supply mapping rules to a TypeAdapterConfig, and only the form setting class adds any.
 */
using NorteNor.FormBuilder;
using DotNetNuke.ComponentModel.DataAnnotations;
using Mapster;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Web.Caching;

namespace NorteNor.FormBuilder
{
    #region Form
    [TableName("NorteNor_FormBuilder_Form")]
    [PrimaryKey("Id", "Id")]
    [Cacheable("TableForms", CacheItemPriority.Normal, 20)]
    [Scope("PortalId")]
    public class FormModel : ModelFull<int>, IRegister
    {
        public FormModel()
        {
            Id = -1;
        }
        public int UserId { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// New forms start Active unless the caller sets another status.
        /// </summary>
        public FormStatus Status { get; set; } = FormStatus.Active;

        public void Register(TypeAdapterConfig config)
        {
        }
    }
    #endregion

    #region Form Config
    [TableName("NorteNor_FormBuilder_FormConfig")]
    [PrimaryKey("Id", "Id")]
    [Cacheable("TableFormConfigs", CacheItemPriority.Normal, 20)]
    [Scope("PortalId")]
    public class FormConfigModel : ModelModule<int>, IRegister
    {
        public FormConfigModel()
        {
            Id = -1;
        }
        public int FormId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Maps a setting row to a string pair and back, Name to Key and Value to Value. For
        /// example, a row with Name "title" and Value "Contact" becomes the pair (title, Contact),
        /// and mapping that pair back fills Name and Value; the pair carries nothing for Id or
        /// FormId.
        /// </summary>
        public void Register(TypeAdapterConfig config)
        {
            config.ForType<FormConfigModel, KeyValuePair<string, string>>()
                .Map(dest => dest.Key, src => src.Name)
                .Map(dest => dest.Value, src => src.Value);
            config.ForType<KeyValuePair<string, string>, FormConfigModel>()
                .Map(dest => dest.Name, src => src.Key)
                .Map(dest => dest.Value, src => src.Value);
        }
    }
    #endregion

    #region Record
    [TableName("NorteNor_FormBuilder_Record")]
    [PrimaryKey("Id", "Id")]
    [Cacheable("TableRecords", CacheItemPriority.Normal, 20)]
    [Scope("PortalId")]
    public class RecordModel : ModelFull<int>, IRegister
    {
        public RecordModel()
        {
            Id = -1;
        }
        public int FormId { get; set; }
        public int UserId { get; set; }
        /// <summary>
        /// With no initializer, a new record's Status is the RecordStatus value numbered 0, unlike
        /// FormModel, which sets Active explicitly.
        /// </summary>
        public RecordStatus Status { get; set; }

        public string FormUrl { get; set; }
        public string ReferringUrl { get; set; }
        public string UserAgent { get; set; }
        public string IpAddress { get; set; }
        /// <summary>
        /// Starts false, so a newly created record counts as unread until this is set.
        /// </summary>
        public bool IsRead { get; set; } = false;

        public void Register(TypeAdapterConfig config)
        {
        }
    }
    #endregion

    #region Record Data
    [TableName("NorteNor_FormBuilder_RecordData")]
    [PrimaryKey("Id", "Id")]
    [Cacheable("TableRecordDatas", CacheItemPriority.Normal, 20)]
    [Scope("PortalId")]
    public class RecordDataModel : ModelModule<int>, IRegister
    {
        public RecordDataModel()
        {
            Id = -1;
        }
        public int RecordId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public void Register(TypeAdapterConfig config)
        {
        }
    }
    #endregion

    #region Fields
    [TableName("NorteNor_FormBuilder_PostField")]
    [PrimaryKey("Id", "Id")]
    [Cacheable("PostFields", CacheItemPriority.Normal, 20)]
    [Scope("ModuleId")]
    public class PostFieldModel : ModelFull<int>
    {
        /// <summary>
        /// Defaults describe a plain field: type "string", 5 rows and Model 0, with the contribute,
        /// filter, search and status flags all off.
        /// </summary>
        public PostFieldModel()
        {
            Id = -1;
            Model = 0;
            IsContribute = false;
            IsFilter = false;
            IsSearch = false;
            Status = false;
            Type = "string";
            Rows = 5;
        }

        public string Name { get; set; }
        public string Type { get; set; }
        public int Model { get; set; }
        public string Title { get; set; }
        public string ContentText { get; set; }
        public string DefaultValue { get; set; }
        public string Verifys { get; set; }
        public Int16 Decimals { get; set; }
        public Int16 Length { get; set; }
        public Int16 Minimum { get; set; }
        public Int16 Maximum { get; set; }
        public string Extend { get; set; }
        public string Msg { get; set; }
        public string Help { get; set; }
        public string PlaceHolder { get; set; }
        public int Rows { get; set; }
        public int Weigh { get; set; }
        public bool IsContribute { get; set; }
        public bool IsFilter { get; set; }
        public bool IsSearch { get; set; }
        public bool Status { get; set; }
    }
    #endregion

    #region MailTemplate
    [TableName("NorteNor_FormBuilder_MailTemplate")]
    [PrimaryKey("Id", "Id")]
    [Cacheable("MailTemplates", CacheItemPriority.Normal, 20)]
    [Scope("PortalId")]
    public class MailTemplateModel : ModelFull<int>
    {
        public MailTemplateModel()
        {
            Id = -1;
        }

        public int FormId { get; set; }
        /// <summary>
        /// Required with AllowEmptyStrings false makes validation reject null, empty and
        /// whitespace-only values for Name, MailTo and MailSubject when validation is run.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        public string Name { get; set; }
        [Required(AllowEmptyStrings = false)]
        public string MailTo { get; set; }
        /// <summary>
        /// The copy, blind copy, alias and reply-to fields default to empty strings rather than
        /// null, while MailBody has no default.
        /// </summary>
        public string MailCC { get; set; } = "";
        public string MailBCC { get; set; } = "";
     
        public string MailToAlias { get; set; } = "";
        public string MailCCAlias { get; set; } = "";
        public string MailBCCAlias { get; set; } = "";

        [Required(AllowEmptyStrings = false)]
        public string MailSubject { get; set; }
        public string MailBody { get; set; }

        public string MailReplyTo { get; set; } = "";
        public string MailReplyToAlias { get; set; } = "";
        [Required(AllowEmptyStrings = false)]
        public bool Status { get; set; } = true;
        /// <summary>
        /// Both flags are nullable but start false, so a new template has recipients and
        /// attachments switched off.
        /// </summary>
        public Nullable<bool> EnableRecipients { get; set; } = false;
        public Nullable<bool> EnableAttachments { get; set; } = false;
        public string RecipientRules { get; set; }
    }
    #endregion
}
