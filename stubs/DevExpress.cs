// Stand-in for the DevExpress UI suite: the FindIndex list extension and a TreeListNode holding column values.
using System;
using System.Collections.Generic;

namespace DevExpress.Data.Extensions
{
    public static class ListExtensions
    {
        /// <summary>Index of the first item that matches, or -1.</summary>
        public static int FindIndex<T>(this IList<T> list, Func<T, bool> match)
        {
            for (int i = 0; i < list.Count; i++)
                if (match(list[i])) return i;
            return -1;
        }
    }
}

namespace DevExpress.XtraTreeList.Nodes
{
    public class TreeListNode
    {
        readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();

        public TreeListNode(TreeListNode parentNode)
        {
            ParentNode = parentNode;
        }

        public TreeListNode ParentNode { get; }

        /// <summary>The value stored for the column, or null.</summary>
        public object GetValue(string column) => m_Values.TryGetValue(column, out object v) ? v : null;

        public void SetValue(string column, object value) => m_Values[column] = value;
    }
}
