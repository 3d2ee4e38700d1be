// Stand-in for DotNetNuke: DotNetNuke.ComponentModel.ComponentBase, only the members the module calls.
using System;

namespace DotNetNuke.ComponentModel
{
    /// <summary>
    /// One shared TType instance, created on first use.
    /// </summary>
    public abstract class ComponentBase<TContract, TType> where TType : class, TContract, new()
    {
        private static readonly Lazy<TContract> _instance = new Lazy<TContract>(() => new TType());

        public static TContract Instance => _instance.Value;
    }
}
