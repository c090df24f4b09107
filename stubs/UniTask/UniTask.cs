// Replacement for Cysharp's UniTask, not the library itself: the members the launcher calls,
// handing on to System.Threading.Tasks. Awaits resume on the caller's SynchronizationContext.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        private readonly Task _task;

        public UniTask(Task task)
        {
            _task = task;
        }

        public static UniTask CompletedTask => default;

        public static UniTask<T> FromResult<T>(T value)
        {
            return new UniTask<T>(Task.FromResult(value));
        }

        /// <summary>
        /// This waits wall-clock time through Task.Delay and takes the token as its second
        /// argument. UniTask's own Delay runs on the player loop, counts scaled game time by
        /// default, and its second parameter picks the kind of time, not the token.
        /// </summary>
        public static UniTask Delay(TimeSpan delay, CancellationToken cancellationToken = default)
        {
            return new UniTask(Task.Delay(delay, cancellationToken));
        }

        public Task AsTask()
        {
            return _task ?? Task.CompletedTask;
        }

        /// <summary>
        /// Awaiting goes through a TaskAwaiter, so the awaiting method resumes on the current
        /// SynchronizationContext when there is one and on a pool thread otherwise. UniTask itself
        /// does not use SynchronizationContext and resumes through its own player-loop scheduling.
        /// </summary>
        public TaskAwaiter GetAwaiter()
        {
            return AsTask().GetAwaiter();
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        private readonly Task<T> _task;

        public UniTask(Task<T> task)
        {
            _task = task;
        }

        public Task<T> AsTask()
        {
            return _task ?? Task.FromResult(default(T));
        }

        public TaskAwaiter<T> GetAwaiter()
        {
            return AsTask().GetAwaiter();
        }
    }

    /// <summary>Fire-and-forget result: a fault is written to the error output.</summary>
    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget()
        {
        }
    }

    public static class UniTaskExtensions
    {
        public static void Forget(this UniTask task)
        {
            task.AsTask().ContinueWith(ReportFault, TaskContinuationOptions.OnlyOnFaulted);
        }

        public static void Forget<T>(this UniTask<T> task)
        {
            task.AsTask().ContinueWith(ReportFault, TaskContinuationOptions.OnlyOnFaulted);
        }

        public static UniTask<T> AsUniTask<T>(this Task<T> task)
        {
            return new UniTask<T>(task);
        }

        /// <summary>
        /// Only the first inner exception is written, and it goes to the console's error stream.
        /// UniTask hands such faults to its scheduler's unobserved-exception handling, which logs
        /// them through Unity's Debug.LogException by default.
        /// </summary>
        internal static void ReportFault(Task task)
        {
            Console.Error.WriteLine(task.Exception?.InnerException);
        }
    }

    public struct AsyncUniTaskMethodBuilder
    {
        private AsyncTaskMethodBuilder _builder;

        public static AsyncUniTaskMethodBuilder Create()
        {
            return new AsyncUniTaskMethodBuilder { _builder = AsyncTaskMethodBuilder.Create() };
        }

        public UniTask Task => new UniTask(_builder.Task);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            _builder.Start(ref stateMachine);
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
            _builder.SetStateMachine(stateMachine);
        }

        public void SetResult()
        {
            _builder.SetResult();
        }

        public void SetException(Exception exception)
        {
            _builder.SetException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
        }
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        private AsyncTaskMethodBuilder<T> _builder;

        public static AsyncUniTaskMethodBuilder<T> Create()
        {
            return new AsyncUniTaskMethodBuilder<T> { _builder = AsyncTaskMethodBuilder<T>.Create() };
        }

        public UniTask<T> Task => new UniTask<T>(_builder.Task);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            _builder.Start(ref stateMachine);
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
            _builder.SetStateMachine(stateMachine);
        }

        public void SetResult(T result)
        {
            _builder.SetResult(result);
        }

        public void SetException(Exception exception)
        {
            _builder.SetException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
        }
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        private AsyncUniTaskMethodBuilder _builder;

        public static AsyncUniTaskVoidMethodBuilder Create()
        {
            return new AsyncUniTaskVoidMethodBuilder { _builder = AsyncUniTaskMethodBuilder.Create() };
        }

        public UniTaskVoid Task
        {
            get
            {
                _builder.Task.Forget();
                return default;
            }
        }

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            _builder.Start(ref stateMachine);
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
            _builder.SetStateMachine(stateMachine);
        }

        public void SetResult()
        {
            _builder.SetResult();
        }

        public void SetException(Exception exception)
        {
            _builder.SetException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _builder.AwaitOnCompleted(ref awaiter, ref stateMachine);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            _builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
        }
    }
}
