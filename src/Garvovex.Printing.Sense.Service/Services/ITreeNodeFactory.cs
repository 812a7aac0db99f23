/*
 * Turns a client ObjectTree into an array of core TreeNode objects.
 */
using Garvovex.Printing.Sense.Core.Trees;
using Garvovex.Printing.Sense.Service.Model;

namespace Garvovex.Printing.Sense.Service.Services
{
    public interface ITreeNodeFactory
    {
        TreeNode[] CreateNodes(ObjectTree clientNode);
    }
}
