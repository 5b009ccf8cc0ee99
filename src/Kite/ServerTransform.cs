/*
 * Keeps a tree of poses in which each node stores a pose relative to its parent and a world pose,
 * and every setter brings the other form and all descendants up to date. FinishServerFrame saves
 * each node's local pose into one of four ring slots chosen by the static serverWriteTo, after
 * ServerStart has filled all slots with the starting pose. ClientStart binds nodes to Unity
 * Transforms by child name. ClientUpdate then blends each bound Transform between two slots chosen
 * by the static clientReadFrom, using the interpolation factor from GameLogic.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using UnityEngine;

namespace Kite
{
    public class ServerTransform : IPart<ServerTransform>
    {
        /// <summary>
        /// Pose relative to _parent and pose in world space. With no parent the two are equal; a
        /// setter on either side recomputes the other and then refreshes the world pose of every
        /// descendant.
        /// </summary>
        Vector3 localT = Vector3.zero;
        Vector3 globalT = Vector3.zero;
        Quaternion localQ = Quaternion.identity;
        Quaternion globalQ = Quaternion.identity;
        ServerTransform _parent;
        internal string name;
        internal Transform transform;
        /// <summary>
        /// Ring of four saved local poses indexed 0 to 3. FinishServerFrame fills slot
        /// serverWriteTo for the whole subtree; ClientUpdate blends from slot clientReadFrom at
        /// factor 0 to the slot one below it at factor 1, wrapping from 0 to 3.
        /// </summary>
        Vector3 T0, T1, T2, T3;
        Quaternion Q0, Q1, Q2, Q3;
        /// <summary>
        /// Client-side switches: readonlyPosition and readonlyRotation skip writing that part of
        /// the bound Transform, and readonlyChildren stops ClientUpdate from descending.
        /// FinishServerFrame ignores all three.
        /// </summary>
        internal bool readonlyPosition;
        internal bool readonlyRotation;
        internal bool readonlyChildren;

        readonly List<ServerTransform> children = new List<ServerTransform>();
        /// <summary>
        /// Static, so one slot choice applies to every node of every tree. Values outside 0 to 3
        /// make FinishServerFrame and ClientUpdate do nothing.
        /// </summary>
        internal static int serverWriteTo = 2;
        internal static int clientReadFrom = 1;

        public ServerTransform()
        {
        }

        /// <summary>
        /// Copies only this node's world pose, name and flags; the copy has no parent and no
        /// children. ServerStart runs after the pose is set so all four slots hold that pose rather
        /// than the identity.
        /// </summary>
        public ServerTransform Clone()
        {
            ServerTransform result = new ServerTransform();
            result.SetPositionAndRotation(position, rotation);
            result.ServerStart();
            result.name = name;
            result.readonlyPosition = readonlyPosition;
            result.readonlyRotation = readonlyRotation;
            result.readonlyChildren = readonlyChildren;
            return result;
        }

        public int Comparison(ServerTransform y)
        {
            return string.CompareOrdinal(name, y.name);
        }

        internal int childCount { get { return children.Count; } }
        internal Vector3 position
        {
            get { return globalT; }
            // Changing the world position keeps the local pose of children, so the whole subtree
            // moves with this node.
            set
            {
                globalT = value;
                UpdateLocalTransform();
            }
        }
        internal Vector3 localPosition
        {
            get { return localT; }
            set
            {
                localT = value;
                UpdateGlobalTransform();
            }
        }
        internal Quaternion rotation
        {
            get { return globalQ; }
            set
            {
                globalQ = value;
                UpdateLocalTransform();
            }
        }
        internal Quaternion localRotation
        {
            get { return localQ; }
            set
            {
                localQ = value;
                UpdateGlobalTransform();
            }
        }
        internal void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            globalT = position;
            globalQ = rotation;
            UpdateLocalTransform();
        }
        internal void SetLocalPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            localT = position;
            localQ = rotation;
            UpdateGlobalTransform();
        }
        internal ServerTransform parent
        {
            get { return _parent; }
            // Removes the node from the old parent's list before adding it to the new one, so
            // within this class a node is listed by at most one parent. Assigning the same parent
            // again moves the node to the end of that list, which changes GetChild indices. The
            // world pose is kept and the local pose is recomputed against the new parent.
            set
            {
                if (_parent != null) _parent.children.Remove(this);
                _parent = value;
                if (_parent != null) _parent.children.Add(this);
                UpdateLocalTransform();
            }
        }
        internal ServerTransform GetChild(int index)
        {
            return children[index];
        }
        /// <summary>
        /// Depth-first pre-order walk without recursion. Children are pushed last to first so the
        /// first child is popped and yielded first; for a root with children A and B, where A has
        /// child C, the order is root, A, C, B.
        /// </summary>
        internal IEnumerable<ServerTransform> Enumerate()
        {
            Stack<ServerTransform> stack = new Stack<ServerTransform>();
            stack.Push(this);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                yield return node;
                for (int i = node.children.Count - 1; i >= 0; --i)
                    stack.Push(node.children[i]);
            }
        }
        /// <summary>
        /// Binds this node to unitTransform and its first child directly to modelTransform,
        /// regardless of names; name matching only starts below that child. Other direct children
        /// of this node are not bound here.
        /// </summary>
        internal void ClientStart(Transform unitTransform, Transform modelTransform)
        {
            transform = unitTransform;
            if (children.Count > 0)
            {
                children[0].transform = modelTransform;
                children[0].ConnectChildrenToClient();
            }
        }
        // Binds this node to clientTransform and its children by name under it.
        internal void ClientStart(Transform clientTransform)
        {
            transform = clientTransform;
            ConnectChildrenToClient();
        }
        /// <summary>
        /// Looks up each child's name among the bound Transform's children, so transform must
        /// already be set. A missing match logs an error and drops that child's whole subtree so
        /// later updates skip it.
        /// </summary>
        void ConnectChildrenToClient()
        {
            for (int i = 0, lenChildren = children.Count; i < lenChildren; i++)
            {
                var child = transform.Find(children[i].name);
                if (child)
                {
                    children[i].transform = transform.Find(children[i].name);
                    children[i].ConnectChildrenToClient();
                }
                else
                {
                    Debug.LogError("Server Skeleton node " + name + " is missing child client node " + children[i].name);
                    children[i].DropClient();
                }
            }
        }
        /// <summary>
        /// Reads the slot pair for this node as a root, writing the world pose; descendants are
        /// then updated with local poses from the same slot pair.
        /// </summary>
        internal void ClientUpdate()
        {
            switch (clientReadFrom)
            {
                case 0:
                    ClientUpdateRoot0();
                    break;
                case 1:
                    ClientUpdateRoot1();
                    break;
                case 2:
                    ClientUpdateRoot2();
                    break;
                case 3:
                    ClientUpdateRoot3();
                    break;
            }
        }
        /// <summary>
        /// Factor 0 gives slot 0 and factor 1 gives slot 3. The slots hold local poses but are
        /// written here to the world pose, and the two agree only while this node has no parent.
        /// </summary>
        void ClientUpdateRoot0()
        {
            if (!readonlyPosition) transform.position = Vector3.Lerp(T0, T3, GameLogic.instance.clientInterpolation);
            if (!readonlyRotation) transform.rotation = Quaternion.Lerp(Q0, Q3, GameLogic.instance.clientInterpolation);
            if (!readonlyChildren)
            {
                for (int i = 0, count = children.Count; i < count; ++i)
                    children[i].ClientUpdate0();
            }
        }
        /// <summary>
        /// Non-root counterpart of ClientUpdateRoot0, writing the local pose so the bound Transform
        /// follows its Unity parent. The other three pairs differ only in which slots they read.
        /// </summary>
        void ClientUpdate0()
        {
            if (!readonlyPosition) transform.localPosition = Vector3.Lerp(T0, T3, GameLogic.instance.clientInterpolation);
            if (!readonlyRotation) transform.localRotation = Quaternion.Lerp(Q0, Q3, GameLogic.instance.clientInterpolation);
            if (!readonlyChildren)
            {
                for (int i = 0, count = children.Count; i < count; ++i)
                    children[i].ClientUpdate0();
            }
        }
        void ClientUpdateRoot1()
        {
            if (!readonlyPosition) transform.position = Vector3.Lerp(T1, T0, GameLogic.instance.clientInterpolation);
            if (!readonlyRotation) transform.rotation = Quaternion.Lerp(Q1, Q0, GameLogic.instance.clientInterpolation);
            if (!readonlyChildren)
            {
                for (int i = 0, count = children.Count; i < count; ++i)
                    children[i].ClientUpdate1();
            }
        }
        void ClientUpdate1()
        {
            if (!readonlyPosition) transform.localPosition = Vector3.Lerp(T1, T0, GameLogic.instance.clientInterpolation);
            if (!readonlyRotation) transform.localRotation = Quaternion.Lerp(Q1, Q0, GameLogic.instance.clientInterpolation);
            if (!readonlyChildren)
            {
                for (int i = 0, count = children.Count; i < count; ++i)
                    children[i].ClientUpdate1();
            }
        }
        void ClientUpdateRoot2()
        {
            if (!readonlyPosition) transform.position = Vector3.Lerp(T2, T1, GameLogic.instance.clientInterpolation);
            if (!readonlyRotation) transform.rotation = Quaternion.Lerp(Q2, Q1, GameLogic.instance.clientInterpolation);
            if (!readonlyChildren)
            {
                for (int i = 0, count = children.Count; i < count; ++i)
                    children[i].ClientUpdate2();
            }
        }
        void ClientUpdate2()
        {
            if (!readonlyPosition) transform.localPosition = Vector3.Lerp(T2, T1, GameLogic.instance.clientInterpolation);
            if (!readonlyRotation) transform.localRotation = Quaternion.Lerp(Q2, Q1, GameLogic.instance.clientInterpolation);
            if (!readonlyChildren)
            {
                for (int i = 0, count = children.Count; i < count; ++i)
                    children[i].ClientUpdate2();
            }
        }
        void ClientUpdateRoot3()
        {
            if (!readonlyPosition) transform.position = Vector3.Lerp(T3, T2, GameLogic.instance.clientInterpolation);
            if (!readonlyRotation) transform.rotation = Quaternion.Lerp(Q3, Q2, GameLogic.instance.clientInterpolation);
            if (!readonlyChildren)
            {
                for (int i = 0, count = children.Count; i < count; ++i)
                    children[i].ClientUpdate3();
            }
        }
        void ClientUpdate3()
        {
            if (!readonlyPosition) transform.localPosition = Vector3.Lerp(T3, T2, GameLogic.instance.clientInterpolation);
            if (!readonlyRotation) transform.localRotation = Quaternion.Lerp(Q3, Q2, GameLogic.instance.clientInterpolation);
            if (!readonlyChildren)
            {
                for (int i = 0, count = children.Count; i < count; ++i)
                    children[i].ClientUpdate3();
            }
        }
        /// <summary>
        /// Fills every slot with the current local pose so that any slot pair blends to a still
        /// pose before frames are written. Affects this node only, not its children.
        /// </summary>
        internal void ServerStart()
        {
            T0 = localT;
            T1 = localT;
            T2 = localT;
            T3 = localT;
            Q0 = localQ;
            Q1 = localQ;
            Q2 = localQ;
            Q3 = localQ;
        }
        /// <summary>
        /// Writes the whole subtree into the same slot, so every node's saved pose belongs to one
        /// frame.
        /// </summary>
        internal void FinishServerFrame()
        {
            switch (serverWriteTo)
            {
                case 0:
                    FinishServerFrame0();
                    break;
                case 1:
                    FinishServerFrame1();
                    break;
                case 2:
                    FinishServerFrame2();
                    break;
                case 3:
                    FinishServerFrame3();
                    break;
            }
        }
        void FinishServerFrame0()
        {
            T0 = localT;
            Q0 = localQ;
            for (int i = 0, count = children.Count; i < count; ++i)
                children[i].FinishServerFrame0();
        }
        void FinishServerFrame1()
        {
            T1 = localT;
            Q1 = localQ;
            for (int i = 0, count = children.Count; i < count; ++i)
                children[i].FinishServerFrame1();
        }
        void FinishServerFrame2()
        {
            T2 = localT;
            Q2 = localQ;
            for (int i = 0, count = children.Count; i < count; ++i)
                children[i].FinishServerFrame2();
        }
        void FinishServerFrame3()
        {
            T3 = localT;
            Q3 = localQ;
            for (int i = 0, count = children.Count; i < count; ++i)
                children[i].FinishServerFrame3();
        }
        /// <summary>
        /// Lets a node be tested as if (node), true for any non-null reference.
        /// </summary>
        public static implicit operator bool(ServerTransform tr) { return !(tr is null); }

        /// <summary>
        /// Derives the local pose from the world pose by undoing the parent's offset and rotation,
        /// then refreshes the children's world poses, since their local poses stay fixed.
        /// </summary>
        void UpdateLocalTransform()
        {
            if (_parent != null)
            {
                Quaternion invParentRotation = Quaternion.Inverse(_parent.globalQ);
                localT = invParentRotation * (globalT - _parent.globalT);
                localQ = invParentRotation * globalQ;
            }
            else
            {
                localT = globalT;
                localQ = globalQ;
            }

            for (int i = 0, count = children.Count; i < count; ++i)
                children[i].UpdateGlobalTransform();
        }
        /// <summary>
        /// Composes the parent's world pose with the local one and recurses. Example: a parent at
        /// (1,0,0) turned 90 degrees about Y, with local position (0,0,1), gives world position
        /// (2,0,0).
        /// </summary>
        void UpdateGlobalTransform()
        {
            if (_parent != null)
            {
                globalT = _parent.globalT + _parent.globalQ * localT;
                globalQ = _parent.globalQ * localQ;
            }
            else
            {
                globalT = localT;
                globalQ = localQ;
            }

            for (int i = 0, count = children.Count; i < count; ++i)
                children[i].UpdateGlobalTransform();
        }
        /// <summary>
        /// Clears the binding and sets all three read-only flags for the subtree, so ClientUpdate
        /// never touches the null Transform: a parent still calls into this node, but nothing is
        /// written or visited.
        /// </summary>
        internal void DropClient()
        {
            transform = null;
            readonlyPosition = true;
            readonlyRotation = true;
            readonlyChildren = true;
            for (int i = 0, count = children.Count; i < count; ++i)
                children[i].DropClient();
        }

        internal void DebugLogChildren()
        {
            Debug.Log("ServerTransform: " + name);
            for (int i = 0, lenChildren = children.Count; i < lenChildren; ++i)
                children[i].DebugLogChildren();
        }
    }
}
