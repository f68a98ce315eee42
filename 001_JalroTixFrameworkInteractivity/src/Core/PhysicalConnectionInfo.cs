/*
 * Holds one physical connection: the connected object's ID, a tag, a vertex index on each side and
 * a direction. The fields are set only in the constructor. Equality is by value over all five
 * fields, and the hash is built from the same five values, so equal instances hash alike.
 */
using JalroTix.Framework.Interactivity.Enums;
using JalroTix.Framework.Interactivity.Interfaces;

namespace JalroTix.Framework.Interactivity.Core
{
    public class PhysicalConnectionInfo : IPhysicalConnectionInfo
    {
        private string connectedObjectId;
        private string connectionTag;
        private int connectedObjectsVertexIndex;
        private int vertexIndex;
        private Direction connectionDirection;

        public string ConnectedObjectId { get { return connectedObjectId; } }
        public string ConnectionTag { get { return connectionTag; } }
        public int ConnectedObjectsVertexIndex { get { return connectedObjectsVertexIndex; } }
        public int VertexIndex { get { return vertexIndex; } }
        public Direction ConnectionDirection { get { return connectionDirection; } }
        /// <summary>
        /// When no direction is given, the connection defaults to TwoWay, which is In | Out.
        /// </summary>
        public PhysicalConnectionInfo(string connectedObjectId, string connectionTag, int connectedObjectsVertexIndex, int vertexIndex, Direction connectionDirection = Direction.TwoWay)
        {
            this.connectedObjectId = connectedObjectId;
            this.connectionTag = connectionTag;
            this.connectedObjectsVertexIndex = connectedObjectsVertexIndex;
            this.vertexIndex = vertexIndex;
            this.connectionDirection = connectionDirection;
        }
        /// <summary>
        /// Equal when all five fields match; GetHashCode below hashes the same fields.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is IPhysicalConnectionInfo))
                return false;
            // This delegates to the interface overload, so an instance can equal any
            // IPhysicalConnectionInfo implementation with the same five values, not just this
            // class.
            return Equals(obj as IPhysicalConnectionInfo);
        }
        public bool Equals(IPhysicalConnectionInfo info)
        {
            if (info == null)
                return false;
            // String != compares by value, ordinal and case-sensitive. Two null IDs count as
            // equal.
            if (connectedObjectId != info.ConnectedObjectId)
                return false;
            if (connectionTag != info.ConnectionTag)
                return false;
            if (connectedObjectsVertexIndex != info.ConnectedObjectsVertexIndex)
                return false;
            if (vertexIndex != info.VertexIndex)
                return false;
            if (connectionDirection != info.ConnectionDirection)
                return false;
            return true;
        }

        public override int GetHashCode()
        {
            // The value tuple combines all five fields. Any field left out here but compared in
            // Equals would still be consistent, but adding a field to Equals without adding it
            // here is the risk to watch.
            return (connectedObjectId, connectionTag, connectedObjectsVertexIndex, vertexIndex, connectionDirection).GetHashCode();
        }
    }
}
