using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorteNor.FormBuilder
{
    /// <summary>
    /// 数据模型基类
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    public abstract class PrivateModelBase<TKey>
    {
        /// <summary>
        /// 构造向
        /// </summary>
        protected PrivateModelBase() { }

        /// <summary>
        /// 唯一标识
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public virtual TKey Id { get; set; }
    }

    /// <summary>
    /// 模型基类:带PortalID
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    public abstract class PrivateModelModule<TKey> : PrivateModelBase<TKey>
    {
        /// <summary>
        /// 构造向
        /// </summary>
        protected PrivateModelModule() { }

        /// <summary>
        /// 门户ID
        /// </summary>
        public virtual int PortalId { get; set; }
    }

    /// <summary>
    /// 模型基类:带时间
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    public abstract class PrivateModelFull<TKey> : PrivateModelModule<TKey>
    {
        /// <summary>
        /// 构造向
        /// </summary>
        protected PrivateModelFull() { }

        /// <summary>
        /// 创建日期
        /// </summary>
        public virtual DateTime CreatedTime { get; set; }


        /// <summary>
        /// 更新日期
        /// </summary>
        public virtual DateTime? UpdatedTime { get; set; }
    }
}
