using System.Collections.Generic;

namespace Model
{
    /// <summary>
    /// A node of the model's tree of steps; the root is serialized as the data model's content.
    /// </summary>
    public class TreeNode<T>
    {
        public TreeNode(T node)
        {
            Node = node;
            Children = new List<TreeNode<T>>();
        }

        public T Node { get; set; }

        public TreeNode<T> Parent { get; set; }

        public List<TreeNode<T>> Children { get; set; }

        public TreeNode<T> Add(T value)
        {
            // Setting Parent here is what lets FlatList walk up from a node.
            var child = new TreeNode<T>(value) { Parent = this };
            Children.Add(child);
            return child;
        }

        public bool Remove(T value)
        {
            // Removes every direct child whose Node equals value, not just the first;
            // grandchildren are never searched.
            return Children.RemoveAll(c => Equals(c.Node, value)) > 0;
        }

        /// <summary>
        /// The node, its parents and its children: what the editor's step grid offers from the selected step.
        /// </summary>
        public static SortableBindingList<TreeNode<T>> FlatList(TreeNode<T> node)
        {
            var list = new SortableBindingList<TreeNode<T>>();
            var parents = new List<TreeNode<T>>();
            // Insert(0) keeps the root first: for root, a, b with node b, the list is root, a, b,
            // then b's own children. Grandchildren are left out.
            for (var parent = node.Parent; parent != null; parent = parent.Parent)
            {
                parents.Insert(0, parent);
            }
            parents.ForEach(list.Add);
            list.Add(node);
            node.Children.ForEach(list.Add);
            return list;
        }
    }
}
