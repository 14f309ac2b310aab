// Stand-in for Unity.Entities' support of the code generated for Entities.ForEach: InternalCompilerInterface, the lambda parameter providers and their runtimes (numbers into the world's storage, so that they stay unmanaged).
using System;

namespace Unity.Entities
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class DOTSCompilerGeneratedAttribute : Attribute
    {
    }

    public static class InternalCompilerInterface
    {
        // Runs a generated chunk job over the chunks of a query; jobData is the boxed job struct.
        public delegate void JobChunkRunWithoutJobSystemDelegate(EntityQuery query, object jobData);

        public static T BurstCompile<T>(T method) where T : Delegate => method;
    }

    public static class LambdaForEachDescriptionConstructionMethods
    {
        // The lambda bodies that code generation moved into jobs are left behind with a call to this.
        public static void ThrowCodeGenInvalidMethodCalledException() =>
            UnityEngine.Debug.LogError("A lambda body that code generation replaced was called.");
    }
}

namespace Unity.Entities.CodeGeneratedJobForEach
{
    public struct LambdaParameterValueProvider_Entity
    {
        public void ScheduleTimeInitialize(ComponentSystemBase jobComponentSystem, bool isReadOnly)
        {
        }

        public Runtime PrepareToExecuteOnEntitiesIn(ref ArchetypeChunk chunk) => new Runtime { _chunk = chunk };

        public struct Runtime
        {
            internal ArchetypeChunk _chunk;

            public Entity For(int i) => _chunk.EntityAt(i);
        }
    }

    public struct LambdaParameterValueProvider_IComponentData<T> where T : struct, IComponentData
    {
        bool _isReadOnly;

        public void ScheduleTimeInitialize(ComponentSystemBase jobComponentSystem, bool isReadOnly) => _isReadOnly = isReadOnly;

        public Runtime PrepareToExecuteOnEntitiesIn(ref ArchetypeChunk chunk) =>
            new Runtime { _chunk = chunk, _isReadOnly = _isReadOnly };

        public struct Runtime
        {
            internal ArchetypeChunk _chunk;
            internal bool _isReadOnly;

            // The value in the entity's storage, so that a ref parameter writes it in place.
            public ref T For(int i)
            {
                var manager = _chunk.Manager;
                var store = manager.ValueStore<T>();
                int index = _chunk.EntityAt(i).Index;
                return ref _isReadOnly ? ref store.Ref(index) : ref store.Ref(index, manager.GlobalSystemVersion);
            }
        }
    }

    public struct LambdaParameterValueProvider_DynamicBuffer<T> where T : struct, IBufferElementData
    {
        bool _isReadOnly;

        public void ScheduleTimeInitialize(ComponentSystemBase jobComponentSystem, bool isReadOnly) => _isReadOnly = isReadOnly;

        public Runtime PrepareToExecuteOnEntitiesIn(ref ArchetypeChunk chunk) => new Runtime { _chunk = chunk, _isReadOnly = _isReadOnly };

        public struct Runtime
        {
            internal ArchetypeChunk _chunk;
            internal bool _isReadOnly;

            public DynamicBuffer<T> For(int i) => _chunk.Manager.GetBuffer<T>(_chunk.EntityAt(i), _isReadOnly);
        }
    }
}
