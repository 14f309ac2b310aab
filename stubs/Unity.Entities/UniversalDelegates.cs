// Stand-in for Unity.Entities' UniversalDelegates: the delegate shapes of the game's Entities.ForEach lambdas (V value, R ref, I in), and the ForEach overloads that take them.

namespace Unity.Entities.UniversalDelegates
{
    /// <summary>
    /// Only these shapes exist in this stub, a subset of Unity's UniversalDelegates. A lambda
    /// taking two ref parameters, for example, has no delegate or ForEach overload here and so does
    /// not compile against it.
    /// </summary>
    public delegate void I<T0>(in T0 t0);
    public delegate void R<T0>(ref T0 t0);
    public delegate void RI<T0, T1>(ref T0 t0, in T1 t1);
    public delegate void V<T0>(T0 t0);
    public delegate void II<T0, T1>(in T0 t0, in T1 t1);
    public delegate void VI<T0, T1>(T0 t0, in T1 t1);
    public delegate void VR<T0, T1>(T0 t0, ref T1 t1);
    public delegate void VV<T0, T1>(T0 t0, T1 t1);
    public delegate void VII<T0, T1, T2>(T0 t0, in T1 t1, in T2 t2);
    public delegate void VRI<T0, T1, T2>(T0 t0, ref T1 t1, in T2 t2);
    public delegate void VRR<T0, T1, T2>(T0 t0, ref T1 t1, ref T2 t2);
    public delegate void VIII<T0, T1, T2, T3>(T0 t0, in T1 t1, in T2 t2, in T3 t3);
    public delegate void VRII<T0, T1, T2, T3>(T0 t0, ref T1 t1, in T2 t2, in T3 t3);
    public delegate void VRRI<T0, T1, T2, T3>(T0 t0, ref T1 t1, ref T2 t2, in T3 t3);
    public delegate void VRRR<T0, T1, T2, T3>(T0 t0, ref T1 t1, ref T2 t2, ref T3 t3);
    public delegate void VRIII<T0, T1, T2, T3, T4>(T0 t0, ref T1 t1, in T2 t2, in T3 t3, in T4 t4);
    public delegate void VRRII<T0, T1, T2, T3, T4>(T0 t0, ref T1 t1, ref T2 t2, in T3 t3, in T4 t4);
    public delegate void VRRRI<T0, T1, T2, T3, T4>(T0 t0, ref T1 t1, ref T2 t2, ref T3 t3, in T4 t4);
    public delegate void VRIIII<T0, T1, T2, T3, T4, T5>(T0 t0, ref T1 t1, in T2 t2, in T3 t3, in T4 t4, in T5 t5);
    public delegate void VRRRRI<T0, T1, T2, T3, T4, T5>(T0 t0, ref T1 t1, ref T2 t2, ref T3 t3, ref T4 t4, in T5 t5);
    public delegate void VRRRRR<T0, T1, T2, T3, T4, T5>(T0 t0, ref T1 t1, ref T2 t2, ref T3 t3, ref T4 t4, ref T5 t5);
    public delegate void VRRRIII<T0, T1, T2, T3, T4, T5, T6>(T0 t0, ref T1 t1, ref T2 t2, ref T3 t3, in T4 t4, in T5 t5, in T6 t6);
    public delegate void VRRRRII<T0, T1, T2, T3, T4, T5, T6>(T0 t0, ref T1 t1, ref T2 t2, ref T3 t3, ref T4 t4, in T5 t5, in T6 t6);
    public delegate void VRRRRRI<T0, T1, T2, T3, T4, T5, T6>(T0 t0, ref T1 t1, ref T2 t2, ref T3 t3, ref T4 t4, ref T5 t5, in T6 t6);
}

namespace Unity.Entities
{
    using UniversalDelegates;

    public sealed partial class ForEachLambdaJobDescription
    {
        /// <summary>
        /// Each overload only passes the lambda to SetLambda and returns its result. In Unity, code
        /// generation replaces these ForEach methods, and one that is still called at run time
        /// throws.
        /// </summary>
        public ForEachLambdaJobDescription ForEach<T0>(I<T0> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0>(R<T0> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0>(V<T0> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1>(II<T0, T1> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1>(RI<T0, T1> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1>(VI<T0, T1> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1>(VR<T0, T1> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1>(VV<T0, T1> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(VII<T0, T1, T2> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(VRI<T0, T1, T2> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2>(VRR<T0, T1, T2> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(VIII<T0, T1, T2, T3> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(VRII<T0, T1, T2, T3> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(VRRI<T0, T1, T2, T3> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3>(VRRR<T0, T1, T2, T3> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4>(VRIII<T0, T1, T2, T3, T4> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4>(VRRII<T0, T1, T2, T3, T4> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4>(VRRRI<T0, T1, T2, T3, T4> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5>(VRIIII<T0, T1, T2, T3, T4, T5> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5>(VRRRRI<T0, T1, T2, T3, T4, T5> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5>(VRRRRR<T0, T1, T2, T3, T4, T5> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5, T6>(VRRRIII<T0, T1, T2, T3, T4, T5, T6> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5, T6>(VRRRRII<T0, T1, T2, T3, T4, T5, T6> codeToRun) => SetLambda(codeToRun);

        public ForEachLambdaJobDescription ForEach<T0, T1, T2, T3, T4, T5, T6>(VRRRRRI<T0, T1, T2, T3, T4, T5, T6> codeToRun) => SetLambda(codeToRun);
    }
}
