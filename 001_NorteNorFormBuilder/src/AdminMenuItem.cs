/*
 * Holds menu data shapes. AdminMenuItem is a tree node carrying title, type, icon, a power string,
 * routing values (action, controller, query, href, open type), a visibility flag and child items.
 * AdminPowerItem is a flat node that copies a menu item's identity and display fields and adds a
 * parent id, an open flag and a check flag. Passing each node's parent id into its constructor
 * lets a menu tree be laid out as a flat list linked by parentId. IconItem is a separate name and
 * URL pair.
 */
using System.Collections.Generic;

namespace NorteNor.FormBuilder
{
    public class IconItem
    {
        public string name { get; set; }
        public string url { get; set; }
    }

    public class AdminPowerItem
    {
        /// <summary>
        /// Starts true under both constructors, since the property initializer runs before either
        /// constructor body.
        /// </summary>
        public bool open { get; set; } = true;
        public AdminPowerItem()
        {
        }
        /// <summary>
        /// Copies only id, power, title, type and icon from Menu; children, routing values and
        /// visible are not carried over, and Menu must not be null because it is read at once.
        /// parentId stays null and check stays false when they are not passed.
        /// </summary>
        public AdminPowerItem(AdminMenuItem Menu, int? _parentId = null, bool _check = false)
        {
            id = Menu.id;
            power = Menu.power;
            title = Menu.title;
            type = Menu.type;
            icon = Menu.icon;
            parentId = _parentId;
            check = _check;
        }
        public int? parentId { get; set; }
        public int id { get; set; }
        private string _power;
        public string power
        {
            get { return _power; }
            set { _power = value; }
        }
        /// <summary>
        /// 菜单标题
        /// </summary>
        public string title { get; set; }

        //树形菜单的展示，0: com, 1: link/href, 2: dropdown menu
        public int type { get; set; }

        public string icon { get; set; }

        /// <summary>
        /// 是否选中
        /// </summary>
        public bool check { get; set; } = false;

       
    }

    /// <summary>
    /// 控制单项
    /// </summary>
    public class AdminMenuItem
    {
        /// <summary>
        /// 菜单Id
        /// </summary>
        public int id { get; set; }
        private string _power;
        public string power
        {
            get { return _power; }
            set { _power = value; }
        }
        /// <summary>
        /// 菜单标题
        /// </summary>
        public string title { get; set; }

        //树形菜单的展示，0: com, 1: link/href, 2: dropdown menu
        public int type { get; set; }

        public string icon { get; set; }
        /// <summary>
        /// 控制器Action
        /// </summary>
        public string action { get; set; }

        /// <summary>
        /// DNN控制器
        /// </summary>
        public string controller { get; set; }
        /// <summary>
        /// 自定义参数
        /// </summary>
        public string query { get; set; }

        /// <summary>
        /// 菜单URL
        /// </summary>
        public string href { get; set; }

        /// <summary>
        /// 窗口打开方式
        /// </summary>
        public string openType { get; set; }

        /// <summary>
        /// 是否显示
        /// </summary>
        public bool visible { get; set; } = false;

        /// <summary>
        /// 子栏目
        /// </summary>
        public virtual List<AdminMenuItem> children { get; set; }
    }
}
