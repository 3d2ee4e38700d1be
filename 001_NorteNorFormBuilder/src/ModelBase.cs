using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NorteNor.FormBuilder
{
    /// <summary>
    /// 数据模型基类
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    public abstract class ModelBase<TKey> : PrivateModelBase<TKey>
    {
        /// <summary>
        /// 构造向
        /// </summary>
        protected ModelBase() { }
    }

    /// <summary>
    /// 模型基类:带PortalID
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    public abstract class ModelModule<TKey> : PrivateModelModule<TKey>
    {
        /// <summary>
        /// 构造向
        /// </summary>
        protected ModelModule() { }
    }

    /// <summary>
    /// 模型基类:带时间
    /// </summary>
    /// <typeparam name="TKey"></typeparam>
    public abstract class ModelFull<TKey> : PrivateModelFull<TKey>
    {
        /// <summary>
        /// 构造向
        /// </summary>
        protected ModelFull() { }
    }
}
