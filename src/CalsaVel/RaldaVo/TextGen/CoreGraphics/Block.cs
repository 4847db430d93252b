using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;
using CalsaVel.RaldaVo.TextGen.CoreGraphics.ParamLibrary;
using CalsaVel.RaldaVo.TextGen.CorePrimitives;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    /// <summary>
    /// A span of a value row's time with a function that is combined into the row's value there.
    /// A row's BlockContainer is its root block: its Function (a curve) gives the base value over
    /// the whole row, and its Children, placed by Start and Length in row time, are applied on top
    /// in Start order. A child's function is evaluated at 0..1 across the child, and the child's own
    /// children are placed in that 0..1.
    /// </summary>
    public class Block
    {
        public enum CombineMode
        {
            /// <summary>The function value is added; the function starts from 0.</summary>
            Add,

            /// <summary>The function value replaces the value; the function starts from the value
            /// underneath, so ramps join on to it.</summary>
            Join,

            /// <summary>The value is multiplied by the function value; the function starts from 1.</summary>
            Multiply,

            /// <summary>The function value replaces the value; the function starts from the row's
            /// InitialValue.</summary>
            Initial,
        }

        private static int lastUniqueId;

        private readonly int uniqueId = Interlocked.Increment(ref lastUniqueId);
        private List<Block> children = new List<Block>();

        public Block()
        {
            Length = 1;
            Mix = 1;
            CombineOp = CombineMode.Join;
        }

        /// <param name="mix">How much of the block's effect is applied, 0 (none) to 1 (all).</param>
        public Block(double start, double length, double mix, Evaluator function, CombineMode combineOp)
        {
            Start = start;
            Length = length;
            Mix = mix;
            Function = function;
            CombineOp = combineOp;
        }

        public double Start { get; set; }

        public double Length { get; set; }

        /// <summary>
        /// How much of the block's effect is applied: the result is the value underneath moved by
        /// Mix towards the combined value.
        /// </summary>
        [Display("Mix", 0)]
        public double Mix { get; set; }

        public CombineMode CombineOp { get; set; }

        public Evaluator Function { get; set; }

        /// <summary>
        /// Sub-blocks in Start order (after Resort).
        /// </summary>
        public List<Block> Children
        {
            get { return children; }
            set { children = value ?? new List<Block>(); }
        }

        /// <summary>
        /// True for the BlockContainer of a value row.
        /// </summary>
        public bool IsRootBlock { get; set; }

        /// <summary>
        /// A number no other block of this process has; copies get their own.
        /// </summary>
        [XmlIgnore]
        public int UniqueId
        {
            get { return uniqueId; }
        }

        public void AddBlock(Block block, bool resort)
        {
            children.Add(block);
            if (resort)
            {
                Resort(false);
            }
        }

        public bool RemoveBlock(Block block)
        {
            return children.Remove(block);
        }

        /// <summary>
        /// Orders the children by Start, keeping the order of equal starts.
        /// </summary>
        public void Resort(bool recursive)
        {
            for (int i = 1; i < children.Count; i++)
            {
                Block item = children[i];
                int j = i - 1;
                while (j >= 0 && children[j].Start > item.Start)
                {
                    children[j + 1] = children[j];
                    j--;
                }
                children[j + 1] = item;
            }
            if (recursive)
            {
                foreach (Block child in children)
                {
                    child.Resort(true);
                }
            }
        }

        /// <summary>
        /// A deep copy (function and children copied) with a new UniqueId.
        /// </summary>
        public Block Clone()
        {
            Block copy = new Block(Start, Length, Mix, Function != null ? Function.Clone() : null, CombineOp);
            copy.IsRootBlock = IsRootBlock;
            foreach (Block child in children)
            {
                copy.children.Add(child.Clone());
            }
            return copy;
        }

        internal double End
        {
            get { return Start + Length; }
        }

        /// <summary>
        /// The value of a row whose root block this is, at row time t.
        /// </summary>
        internal double EvaluateRoot(double initialValue, double t)
        {
            double value = initialValue;
            if (Function != null)
            {
                value = Combine(value, t, initialValue);
            }
            return ApplyChildren(value, t, initialValue);
        }

        /// <summary>
        /// before with this block applied at parent time t; before itself outside the block.
        /// </summary>
        private double Apply(double before, double t, double initialValue)
        {
            if (Length <= 0 || t < Start || t > End)
            {
                return before;
            }
            double u = (t - Start) / Length;
            double value = Function != null ? Combine(before, u, initialValue) : before;
            return ApplyChildren(value, u, initialValue);
        }

        private double ApplyChildren(double value, double t, double initialValue)
        {
            foreach (Block child in children)
            {
                value = child.Apply(value, t, initialValue);
            }
            return value;
        }

        private double Combine(double before, double u, double initialValue)
        {
            double combined;
            switch (CombineOp)
            {
                case CombineMode.Add:
                    Function.InitialValue = 0;
                    combined = before + Function.Evaluate(u);
                    break;

                case CombineMode.Multiply:
                    Function.InitialValue = 1;
                    combined = before * Function.Evaluate(u);
                    break;

                case CombineMode.Initial:
                    Function.InitialValue = initialValue;
                    combined = Function.Evaluate(u);
                    break;

                default:
                    Function.InitialValue = before;
                    combined = Function.Evaluate(u);
                    break;
            }
            return Mix == 1 ? combined : before + (combined - before) * Mix;
        }
    }
}
