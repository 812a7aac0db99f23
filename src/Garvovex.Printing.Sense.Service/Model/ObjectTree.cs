/*
 * Node of a recursive object tree; each node holds its identity, layout area, snapshot data, type
 * information, free-form string properties and child nodes of the same type.
 */
using System.Collections.Generic;

namespace Garvovex.Printing.Sense.Service.Model
{
    public class ObjectTree
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public string SnapshotData { get; set; }

        public ObjectTree[] Children { get; set; }

        public Area Area { get; set; }

        public bool IsExtension { get; set; }

        public string Type { get; set; }

        public string Visualization { get; set; }

        public string VisualizationType { get; set; }

        public Dictionary<string, string> Properties { get; set; }
    }
}
