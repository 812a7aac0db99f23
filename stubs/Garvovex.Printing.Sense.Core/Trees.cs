// Stand-in for the maker's Garvovex.Printing.Sense.Core trees: the document tree and its transformation from template nodes to content.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvovex.Printing.Sense.Core.Trees
{
    public abstract class TreeNode
    {
        private readonly List<TreeNode> _children = new List<TreeNode>();

        public TreeNode Parent { get; private set; }

        public IReadOnlyList<TreeNode> Children => _children;

        public void AddChild(TreeNode child)
        {
            child.Parent = this;
            _children.Add(child);
        }

        public void AddChildren(IEnumerable<TreeNode> children)
        {
            foreach (var child in children)
            {
                AddChild(child);
            }
        }

        public IEnumerable<TreeNode> SelfAndDescendants() => new[] { this }.Concat(_children.SelectMany(c => c.SelfAndDescendants()));

        internal void Replace(TreeNode child, TreeNode replacement)
        {
            var index = _children.IndexOf(child);
            child.Parent = null;
            if (replacement == null)
            {
                _children.RemoveAt(index);
                return;
            }
            replacement.Parent = this;
            _children[index] = replacement;
        }
    }

    public abstract class PlacedNode : TreeNode
    {
        public float Top { get; set; }
        public float Left { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public int ZIndex { get; set; }
    }

    public abstract class TemplateNode : PlacedNode
    {
    }

    public class SlideNode : TreeNode
    {
    }

    public class Tree
    {
        public Tree()
        {
        }

        public Tree(TreeNode root)
        {
            Root = root;
        }

        public TreeNode Root { get; set; }
    }

    public class ImageSettings
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Dpi { get; set; }
        public ImageType Type { get; set; }
        public int CompressionLevel { get; set; }
        public bool TransparentBackGround { get; set; }
        public float Zoom { get; set; }
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    public class ContentNodeRequest : IContentNodeRequest
    {
        public Guid TransformationId { get; set; }
        public string ConnectionString { get; set; }
        public TemplateNode Template { get; set; }
    }

    public class ContentNodeResponse : IContentNodeResponse
    {
        public Guid TransformationId { get; set; }
        public TemplateNode Template { get; set; }
        public TreeNode Content { get; set; }
    }

    public class TcTransformationConfig
    {
        public IDictionary<string, string> VariableMap { get; set; }
    }

    public class TcTransformation
    {
        private readonly Tree _tree;
        private readonly TcTransformationConfig _config;

        public TcTransformation(Tree tree, TcTransformationConfig config)
        {
            _tree = tree;
            _config = config;
        }

        public bool IsResolved => !TemplateNodes(_tree.Root).Any();

        public IEnumerable<IContentNodeRequest> Begin() => Requests(_tree.Root);

        public IEnumerable<IContentNodeRequest> ApplyResponse(IContentNodeResponse contentNodeResponse)
        {
            var response = (ContentNodeResponse)contentNodeResponse;
            if (!TemplateNodes(_tree.Root).Contains(response.Template))
            {
                return Enumerable.Empty<IContentNodeRequest>();
            }
            response.Template.Parent.Replace(response.Template, response.Content);
            return response.Content == null ? Enumerable.Empty<IContentNodeRequest>() : Requests(response.Content);
        }

        private IEnumerable<IContentNodeRequest> Requests(TreeNode subtree)
        {
            _config.VariableMap.TryGetValue("proxyUrl", out var proxyUrl);
            return TemplateNodes(subtree).Select(n => new ContentNodeRequest { ConnectionString = proxyUrl, Template = n }).ToList();
        }

        private static IEnumerable<TemplateNode> TemplateNodes(TreeNode subtree) => subtree.SelfAndDescendants().OfType<TemplateNode>();
    }
}

namespace Garvovex.Printing.Sense.Core.Trees.Template
{
    public class Template
    {
        public Template(Tree tree)
        {
            Tree = tree;
        }

        public Tree Tree { get; }
    }
}
