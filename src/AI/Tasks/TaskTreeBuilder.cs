/*
 * Builds a task tree by method chaining. Each composite call creates a node, attaches it to the
 * node on top of the parent stack and pushes it. Leaf calls attach to that top node without
 * pushing, and End pops it. Every composite therefore needs a matching End, and Build returns the
 * node popped last, which is the root once the outermost End has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.AI.Tasks
{
    public class TaskTreeBuilder
    {
        /// <summary>
        /// Stays null until End is first called; Build relies on this to reject a tree that was
        /// never closed.
        /// </summary>
        ITaskTreeNode currentNode = null;
        Stack<IParentTaskTreeNode> parentNodeStack = new Stack<IParentTaskTreeNode>();

        // Leaf Nodes
        public TaskTreeBuilder Do(string name, Func<float, TaskTreeStatus> fn)
        {
            // Leaves cannot be roots, so a composite has to be open first.
            if (parentNodeStack.Count == 0)
            {
                throw new ApplicationException("Can't create an unnested ActionNode. It must be a leaf mode.");
            }

            ITaskTreeNode node = new ActionNode(name, fn);
            parentNodeStack.Peek().AddChild(node);
            return this;
        }

        public TaskTreeBuilder Condition(string name, Func<float, bool> fn)
        {
            // Turns a bool check into Success or Failure so it can gate a sequence or selector.
            return Do(name, (float t) => { return fn(t) ? TaskTreeStatus.Success : TaskTreeStatus.Failure; } );
        }

        public TaskTreeBuilder Opposite(string name, Func<float, bool> fn)
        {
            // Same as Condition with the results swapped: true gives Failure.
            return Do(name, (float t) => { return fn(t) ? TaskTreeStatus.Failure : TaskTreeStatus.Success; });
        }

        public TaskTreeBuilder Repeater(string name, Func<float, bool> fn)
        {
            // False maps to Running instead of Failure, so the node reports Running until fn
            // returns true.
            return Do(name, (float t) => { return fn(t) ? TaskTreeStatus.Success : TaskTreeStatus.Running; });
        }

        // Composite Nodes
        public TaskTreeBuilder Inverter(string name)
        {
            InverterNode inverterNode = new InverterNode(name);
            // The first composite has no parent and becomes the root; every later one is attached
            // as a child of the open node.
            if (parentNodeStack.Count > 0) {
                parentNodeStack.Peek().AddChild(inverterNode);
            }

            parentNodeStack.Push(inverterNode);
            return this;
        }

        public TaskTreeBuilder Sequence(string name)
        {
            SequenceNode sequenceNode = new SequenceNode(name);
            if (parentNodeStack.Count > 0)
            {
                parentNodeStack.Peek().AddChild(sequenceNode);
            }

            parentNodeStack.Push(sequenceNode);
            return this;
        }

        public TaskTreeBuilder Parallel(string name, int minFailCount, int minSucceedCount)
        {
            // Both counts are passed to the node unchanged; the builder does not check them.
            ParallelNode parallelNode = new ParallelNode(name, minFailCount, minSucceedCount);
            if (parentNodeStack.Count > 0)
            {
                parentNodeStack.Peek().AddChild(parallelNode);
            }

            parentNodeStack.Push(parallelNode);
            return this;
        }

        public TaskTreeBuilder Selector(string name)
        {
            SelectorNode selectorNode = new SelectorNode(name);
            if (parentNodeStack.Count > 0)
            {
                parentNodeStack.Peek().AddChild(selectorNode);
            }

            parentNodeStack.Push(selectorNode);
            return this;
        }

        public TaskTreeBuilder Random(string name)
        {
            RandomNode randomNode = new RandomNode(name);
            if (parentNodeStack.Count > 0)
            {
                parentNodeStack.Peek().AddChild(randomNode);
            }

            parentNodeStack.Push(randomNode);
            return this;
        }

        /// <summary>
        /// Adds a finished tree as a child without pushing it, so no End is needed for it.
        /// </summary>
        public TaskTreeBuilder Splice(ITaskTreeNode subTree)
        {
            if (subTree == null)
            {
                throw new ArgumentNullException("subTree");
            }

            if (parentNodeStack.Count == 0)
            {
                throw new ApplicationException("Can't splice an unnested child tree. There must be a parent tree.");
            }

            parentNodeStack.Peek().AddChild(subTree);
            return this;
        }

        /// <summary>
        /// If the End calls are unbalanced, this returns whichever node was closed last rather than
        /// the outermost one.
        /// </summary>
        public ITaskTreeNode Build()
        {
            if (currentNode == null)
            {
                throw new ApplicationException("Can't create a task tree with no nodes.");
            }

            return currentNode;
        }

        public TaskTreeBuilder End()
        {
            // Pop throws InvalidOperationException when there is no open composite left to close.
            currentNode = parentNodeStack.Pop();
            return this;
        }
    }
}
