// Stand-in for Unity.Entities' Entities.ForEach: builds the query from the lambda's parameters and the With* calls, then runs the lambda at once for each matching entity, writing ref components back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Unity.Jobs;

namespace Unity.Entities
{
    public abstract partial class SystemBase
    {
        protected internal ForEachLambdaJobDescription Entities => new ForEachLambdaJobDescription(this);
    }

    // How each parameter of a ForEach lambda gets its value.
    internal sealed class LambdaPlan
    {
        public enum Kind
        {
            Entity,
            EntityInQueryIndex,
            NativeThreadIndex,
            Component,
            ManagedComponent,
            Buffer
        }

        public sealed class Parameter
        {
            public Kind Kind;
            public bool WritesBack;
            public bool ReadOnly;
            public int TypeIndex;
            public Func<EntityManager, Entity, bool, object> GetBuffer;
        }

        static readonly Dictionary<MethodInfo, LambdaPlan> Plans = new Dictionary<MethodInfo, LambdaPlan>();

        public Parameter[] Parameters;

        public static LambdaPlan For(MethodInfo method)
        {
            lock (Plans)
            {
                if (!Plans.TryGetValue(method, out var plan))
                    Plans[method] = plan = new LambdaPlan { Parameters = method.GetParameters().Select(Describe).ToArray() };
                return plan;
            }
        }

        static Parameter Describe(ParameterInfo info)
        {
            var type = info.ParameterType.IsByRef ? info.ParameterType.GetElementType() : info.ParameterType;
            bool isIn = info.IsIn || info.GetCustomAttributes().Any(a => a.GetType().Name == "IsReadOnlyAttribute");
            bool byRef = info.ParameterType.IsByRef && !isIn;
            if (type == typeof(Entity))
                return new Parameter { Kind = Kind.Entity };
            // Any int parameter not named nativeThreadIndex gets the entity's index in the query
            // here; Unity accepts int parameters only under the names entityInQueryIndex and
            // nativeThreadIndex.
            if (type == typeof(int))
                return new Parameter { Kind = info.Name == "nativeThreadIndex" ? Kind.NativeThreadIndex : Kind.EntityInQueryIndex };
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(DynamicBuffer<>))
            {
                var element = type.GetGenericArguments()[0];
                var get = typeof(LambdaPlan).GetMethod(nameof(BufferGetter), BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(element);
                return new Parameter
                {
                    Kind = Kind.Buffer,
                    ReadOnly = isIn,
                    TypeIndex = TypeManager.GetTypeIndex(element),
                    GetBuffer = (Func<EntityManager, Entity, bool, object>)get.Invoke(null, null)
                };
            }
            return new Parameter
            {
                Kind = type.IsValueType ? Kind.Component : Kind.ManagedComponent,
                WritesBack = byRef && type.IsValueType,
                ReadOnly = type.IsValueType ? !byRef : isIn,
                TypeIndex = TypeManager.GetTypeIndex(type)
            };
        }

        static Func<EntityManager, Entity, bool, object> BufferGetter<T>() where T : struct, IBufferElementData =>
            (manager, entity, isReadOnly) => manager.GetBuffer<T>(entity, isReadOnly);

        public IEnumerable<ComponentType> Components =>
            Parameters.Where(p => p.Kind == Kind.Component || p.Kind == Kind.ManagedComponent || p.Kind == Kind.Buffer)
                .Select(p => new ComponentType
                {
                    TypeIndex = p.TypeIndex,
                    AccessModeType = p.ReadOnly ? ComponentType.AccessMode.ReadOnly : ComponentType.AccessMode.ReadWrite
                });
    }

    public sealed partial class ForEachLambdaJobDescription
    {
        readonly SystemBase _system;
        readonly List<ComponentType> _all = new List<ComponentType>();
        readonly List<ComponentType> _any = new List<ComponentType>();
        readonly List<ComponentType> _none = new List<ComponentType>();
        readonly List<ComponentType> _changeFilter = new List<ComponentType>();
        EntityQueryOptions _options;
        EntityQuery _query;
        Delegate _lambda;
        MethodInfo _compiledLambda;

        MethodInfo LambdaMethod => _lambda?.Method ?? _compiledLambda;

        internal ForEachLambdaJobDescription(SystemBase system) => _system = system;

        ForEachLambdaJobDescription Add(List<ComponentType> list, params ComponentType[] types)
        {
            list.AddRange(types);
            return this;
        }

        public ForEachLambdaJobDescription WithAll<T1>() => Add(_all, ComponentType.ReadOnly<T1>());
        public ForEachLambdaJobDescription WithAll<T1, T2>() => WithAll<T1>().WithAll<T2>();
        public ForEachLambdaJobDescription WithAll<T1, T2, T3>() => WithAll<T1, T2>().WithAll<T3>();
        public ForEachLambdaJobDescription WithAll<T1, T2, T3, T4>() => WithAll<T1, T2, T3>().WithAll<T4>();
        public ForEachLambdaJobDescription WithAll<T1, T2, T3, T4, T5>() => WithAll<T1, T2, T3, T4>().WithAll<T5>();
        public ForEachLambdaJobDescription WithAny<T1, T2>() => Add(_any, ComponentType.ReadOnly<T1>(), ComponentType.ReadOnly<T2>());
        public ForEachLambdaJobDescription WithAny<T1, T2, T3>() => WithAny<T1, T2>().Add(_any, ComponentType.ReadOnly<T3>());
        public ForEachLambdaJobDescription WithNone<T1>() => Add(_none, ComponentType.ReadOnly<T1>());
        public ForEachLambdaJobDescription WithNone<T1, T2>() => WithNone<T1>().WithNone<T2>();
        public ForEachLambdaJobDescription WithNone<T1, T2, T3>() => WithNone<T1, T2>().WithNone<T3>();
        public ForEachLambdaJobDescription WithNone<T1, T2, T3, T4>() => WithNone<T1, T2, T3>().WithNone<T4>();
        public ForEachLambdaJobDescription WithNone<T1, T2, T3, T4, T5>() => WithNone<T1, T2, T3, T4>().WithNone<T5>();
        public ForEachLambdaJobDescription WithChangeFilter<T1>() => Add(_changeFilter, ComponentType.ReadOnly<T1>());
        public ForEachLambdaJobDescription WithChangeFilter<T1, T2>() => WithChangeFilter<T1>().WithChangeFilter<T2>();

        // The jobs run at once on this thread: there is no job safety or Burst to configure.
        public ForEachLambdaJobDescription WithReadOnly<T>(T capturedVariable) => this;
        public ForEachLambdaJobDescription WithDisposeOnCompletion<T>(T capturedVariable) => this;
        public ForEachLambdaJobDescription WithDeallocateOnJobCompletion<T>(T capturedVariable) => this;
        public ForEachLambdaJobDescription WithNativeDisableContainerSafetyRestriction<T>(T capturedVariable) => this;
        public ForEachLambdaJobDescription WithNativeDisableParallelForRestriction<T>(T capturedVariable) => this;
        public ForEachLambdaJobDescription WithStructuralChanges() => this;
        public ForEachLambdaJobDescription WithoutBurst() => this;
        public ForEachLambdaJobDescription WithBurst() => this;
        public ForEachLambdaJobDescription WithName(string name) => this;

        // Hands the query to the field at once; it is filled in when the lambda is known.
        public ForEachLambdaJobDescription WithStoreEntityQueryInField(ref EntityQuery query)
        {
            if (query == null || query.System != _system)
                query = new EntityQuery(_system.EntityManager, _system, null);
            _query = query;
            if (LambdaMethod != null)
                ResolveQuery();
            return this;
        }

        ForEachLambdaJobDescription SetLambda(Delegate lambda)
        {
            _lambda = lambda;
            ResolveQuery();
            return this;
        }

        // The query of a ForEach found in a system's compiled OnUpdate, made before the system runs (see CompiledForEachQueries).
        internal EntityQuery ResolveCompiled(MethodInfo lambdaMethod)
        {
            _compiledLambda = lambdaMethod;
            return ResolveQuery();
        }

        EntityQuery ResolveQuery()
        {
            var plan = LambdaPlan.For(LambdaMethod);
            var desc = new EntityQueryDesc
            {
                All = plan.Components.Concat(_all).ToArray(),
                Any = _any.ToArray(),
                None = _none.ToArray(),
                Options = _options
            };
            if (_query != null && _query.Descs == null)
            {
                _query.Descs = new[] { desc };
                _system.AdoptQuery(_query);
            }
            else if (_query == null || !_query.SameAs(new[] { desc }))
                _query = _system.GetEntityQueryInternal(new[] { desc });
            if (_changeFilter.Count > 0)
                _query.SetChangedVersionFilter(_changeFilter.ToArray());
            return _query;
        }

        public void Run()
        {
            if (_lambda == null)
                return;
            var query = ResolveQuery();
            var manager = _system.EntityManager;
            var plan = LambdaPlan.For(_lambda.Method);
            var parameters = plan.Parameters;
            var args = new object[parameters.Length];
            var entities = query.MatchingEntities();
            if (_changeFilter.Count > 0)
                query.ResetFilter();
            for (int index = 0; index < entities.Count; index++)
            {
                var entity = entities[index];
                if (!manager.Exists(entity))
                    continue;
                bool complete = true;
                for (int i = 0; i < parameters.Length && complete; i++)
                {
                    var p = parameters[i];
                    switch (p.Kind)
                    {
                        case LambdaPlan.Kind.Entity:
                            args[i] = entity;
                            break;
                        case LambdaPlan.Kind.EntityInQueryIndex:
                            args[i] = index;
                            break;
                        case LambdaPlan.Kind.NativeThreadIndex:
                            // The thread index is always 0 in this stub, where everything runs on
                            // one thread; Unity passes the index of the worker thread running the
                            // job.
                            args[i] = 0;
                            break;
                        default:
                            // An earlier run of the lambda may have removed it (structural changes).
                            var store = manager.Store(p.TypeIndex);
                            complete = store.Has(entity.Index);
                            if (complete)
                                args[i] = p.Kind == LambdaPlan.Kind.Buffer ? p.GetBuffer(manager, entity, p.ReadOnly) : store.GetBoxed(entity.Index);
                            break;
                    }
                }
                if (!complete)
                    continue;
                try
                {
                    _lambda.Method.Invoke(_lambda.Target, args);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                for (int i = 0; i < parameters.Length; i++)
                {
                    var p = parameters[i];
                    if (!p.WritesBack)
                        continue;
                    var store = manager.Store(p.TypeIndex);
                    if (manager.Exists(entity) && store.Has(entity.Index))
                        store.SetBoxed(entity.Index, args[i], manager.GlobalSystemVersion);
                }
            }
        }

        /// <summary>
        /// Schedule, ScheduleParallel and ScheduleSingle run the lambda at once on the calling
        /// thread in this stub, unlike Unity, which queues a job for later; here every matching
        /// entity has been visited when they return.
        /// </summary>
        public void Schedule() => Run();

        /// <summary>
        /// The handle returned is dependsOn unchanged, unlike Unity, which returns the handle of
        /// the newly scheduled job.
        /// </summary>
        public JobHandle Schedule(JobHandle dependsOn)
        {
            Run();
            return dependsOn;
        }

        public void ScheduleParallel() => Run();

        public void ScheduleSingle() => Run();

        public JobHandle ScheduleParallel(JobHandle dependsOn)
        {
            Run();
            return dependsOn;
        }
    }

}
