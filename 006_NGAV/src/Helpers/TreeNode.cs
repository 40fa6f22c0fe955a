using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NGAV.Helpers
{

    /// <summary>
    /// This is a generic tree utility class.
    /// </summary>
    public class TreeNode<T>
    {   

        public T Value { get; private set; }

        public List<TreeNode<T>> Children { get; private set; }

        public TreeNode<T> Parent { get; set; }

        public int Depth { get; set; }

        public TreeNode(T value)
        {
            this.Value = value;
            this.Children = new List<TreeNode<T>>();
        }

        /// <summary>
        /// Adds new node as a child of current node
        /// </summary>
        public TreeNode<T> AddChild(T value)
        {
            var node = new TreeNode<T>(value);
            node.Parent = this;
            // New children go to the front, so Children and Print list the most recently added
            // child first.
            this.Children.Insert(0, node);
            return node;
        }

        /// <summary>
        /// Reparents every node in nodes under this node; a null sequence gives null, and null
        /// entries stay null in the result.
        /// </summary>
        public TreeNode<T>[] MoveNodes(IEnumerable<TreeNode<T>> nodes)
        {       
            if(nodes == null)
            {
                return null;
            }
            return nodes.Select(MoveNode).ToArray();
        }

        public bool DeleteNode()
        {
            // Throws on a root node, since Parent is null there.
            return this.Parent.RemoveChild(this);
        }

        public bool RemoveChild(TreeNode<T> node)
        {
            return this.Children.Remove(node);
        }

        /// <summary>
        /// Depth-first search from this node; outValue is null when nothing matches.
        /// </summary>
        public bool TryFind(Predicate<T> match, out TreeNode<T> outValue)
        {
            outValue = null;
            Find(match, ref outValue);
            return (outValue != null);
        }

        public string Print()
        {
            StringBuilder sb = new StringBuilder();
            Print(string.Empty, ref sb);
            return sb.ToString();
        }
        
        /// <summary>
        /// Walks up at most requestedDepth parents, stopping early at a node that satisfies
        /// rootCondition. Returns true only when the full depth was climbed without reaching such a
        /// node. A node with no parent before that point makes the loop throw.
        /// </summary>
        public bool GetAncestor(int requestedDepth, ref TreeNode<T> Ancestor, Predicate<T> rootCondition)
        {
            Ancestor = this;
            while (requestedDepth != 0 && !rootCondition(Ancestor.Value))
            {
                Ancestor = Ancestor.Parent;
                requestedDepth--;
            }
            return ((requestedDepth == 0) && !rootCondition(Ancestor.Value));  // is the case where we didn't find an ascendant and got to root
        }

        public bool TraverseAncestorsAndCheck(Predicate<T> condition)
        {
            // The node itself is never tested, only its ancestors, so a root always returns true.
            for (var ptr = this; ptr.Parent != null; ptr = ptr.Parent )
            {
                if (!condition(ptr.Parent.Value))
                {
                    return false;
                }
            }
            return true;
        }

        protected void Print(string space, ref StringBuilder sb)
        {
            sb.Append((space + this.Value.ToString() + Environment.NewLine));
            space += "---";
            foreach (var child in this.Children)
            {
                child.Print(space, ref sb);
            }
        }

        public void Clear()
        {
            Children.Clear();
        }

        /// <summary>
        /// The search does not stop after a child matches, so a later match in a later child
        /// overwrites outValue; a node found below the first matching child wins.
        /// </summary>
        protected void Find(Predicate<T> match, ref TreeNode<T> outValue)
        {
            if(match(this.Value))
            {
                outValue = this;
                return;
            }
            
            foreach(var child in this.Children)
            {
                child.Find(match, ref outValue);
            }
        }

        protected TreeNode<T> MoveNode(TreeNode<T> node)
        {
            if (node == null)
            {
                return null;
            }
            // Detaches the node from its old parent first so it is never listed under two parents.
            if (node.Parent != null)
            {
                node.DeleteNode();
            }
            node.Parent = this;
            this.Children.Add(node);
            return node;
        }

        /// <summary>
        /// This method transforms a tree to an IEnumerable.
        /// The value of the current node is first and then the value of 
        /// all the children(in the order of the children list in the tree) is added after it.
        /// </summary>
        /// <returns>IEnumerable of all tree nodes</returns>
        public IEnumerable<T> Flatten()
        {
            // Union drops duplicate values, so two nodes whose values compare equal appear only
            // once.
            return new[] { Value }.Union(Children.SelectMany(x => x.Flatten()));
        }


    }
}
