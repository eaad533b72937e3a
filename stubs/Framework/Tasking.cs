// Stand-in for the web-service framework that the services were written for: results, coroutines
// and background work.
using System;
using System.Collections.Generic;
using System.Threading;

namespace FenviVex.Tasking {
    public interface IYield { }

    public abstract class AResult : IYield {

        //--- Fields ---
        private readonly object _lock = new object();
        private readonly TimeSpan _timeout;
        private bool _finished;
        private Exception _exception;
        private List<Action> _whenDone = new List<Action>();

        //--- Constructors ---
        protected AResult(TimeSpan timeout) {
            _timeout = timeout;
        }

        //--- Properties ---
        public bool HasFinished { get { lock(_lock) { return _finished; } } }
        public bool HasException { get { lock(_lock) { return _exception != null; } } }
        public Exception Exception { get { lock(_lock) { return _exception; } } }
        internal AResult Catcher { get; set; }
        internal bool Caught { get; set; }

        //--- Methods ---
        public void Throw(Exception exception) {
            Finish(() => _exception = exception);
        }

        protected void Finish(Action setter) {
            List<Action> whenDone;
            lock(_lock) {
                if(_finished) {
                    return;
                }
                setter();
                _finished = true;
                whenDone = _whenDone;
                _whenDone = null;
                Monitor.PulseAll(_lock);
            }
            foreach(var action in whenDone) {
                action();
            }
        }

        protected void OnDone(Action action) {
            lock(_lock) {
                if(!_finished) {
                    _whenDone.Add(action);
                    return;
                }
            }
            action();
        }

        internal void Block() {
            lock(_lock) {
                var deadline = _timeout == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.UtcNow + _timeout;
                while(!_finished) {
                    var left = deadline - DateTime.UtcNow;
                    if(left <= TimeSpan.Zero) {
                        break;
                    }
                    Monitor.Wait(_lock, deadline == DateTime.MaxValue ? Timeout.InfiniteTimeSpan : left);
                }
            }
            if(!HasFinished) {
                Throw(new TimeoutException("the result timed out"));
            }
        }
    }

    public class Result : AResult {

        //--- Constructors ---
        public Result() : base(TimeSpan.FromMinutes(10)) { }

        //--- Methods ---
        public void Return() {
            Finish(() => { });
        }

        public void Wait() {
            Block();
            if(HasException) {
                throw Exception;
            }
        }

        public Result Catch(AResult outer) {
            Catcher = outer;
            return this;
        }
    }

    public class Result<T> : AResult {

        //--- Fields ---
        private T _value;

        //--- Constructors ---
        public Result() : this(TimeSpan.FromMinutes(10)) { }
        public Result(TimeSpan timeout) : base(timeout) { }

        //--- Properties ---
        public T Value {
            get {
                if(HasException) {
                    throw Exception;
                }
                return _value;
            }
        }

        //--- Methods ---
        public void Return(T value) {
            Finish(() => _value = value);
        }

        public void Return(Result<T> other) {
            if(other.HasException) {
                Throw(other.Exception);
            } else {
                Return(other.Value);
            }
        }

        public T Wait() {
            Block();
            return Value;
        }

        public Result<T> Catch(AResult outer) {
            Catcher = outer;
            return this;
        }

        public Result<T> Catch() {
            Caught = true;
            return this;
        }

        public Result<T> WhenDone(Action<Result<T>> action) {
            OnDone(() => action(this));
            return this;
        }

        public Result Set(Action<T> action) {
            var set = new Result();
            WhenDone(done => {
                if(done.HasException) {
                    set.Throw(done.Exception);
                } else {
                    action(done.Value);
                    set.Return();
                }
            });
            return set;
        }
    }

    public static class Coroutine {

        //--- Class Methods ---
        public static R Invoke<R>(Func<R, IEnumerator<IYield>> method, R result) where R : AResult {
            // Here Invoke returns only once the coroutine has finished. In the framework it
            // returns at the first pending yield, and the coroutine resumes later, when that
            // result completes.
            return Run(() => method(result), result);
        }

        public static R Invoke<T1, R>(Func<T1, R, IEnumerator<IYield>> method, T1 arg1, R result) where R : AResult {
            return Run(() => method(arg1, result), result);
        }

        public static R Invoke<T1, T2, R>(Func<T1, T2, R, IEnumerator<IYield>> method, T1 arg1, T2 arg2, R result) where R : AResult {
            return Run(() => method(arg1, arg2, result), result);
        }

        public static R Invoke<T1, T2, T3, R>(Func<T1, T2, T3, R, IEnumerator<IYield>> method, T1 arg1, T2 arg2, T3 arg3, R result) where R : AResult {
            return Run(() => method(arg1, arg2, arg3, result), result);
        }

        // Runs the iterator on this thread, waiting for each yielded result; a failed one stops the
        // coroutine and hands its exception to the result that caught it, or else to the coroutine's,
        // unless it was caught with Catch(). The coroutine returns its own result.
        private static R Run<R>(Func<IEnumerator<IYield>> start, R result) where R : AResult {
            IEnumerator<IYield> iterator = null;
            try {
                iterator = start();
                while(iterator.MoveNext()) {
                    if(iterator.Current is AResult yielded) {
                        yielded.Block();
                        if(yielded.HasException && !yielded.Caught) {
                            yielded.Catcher?.Throw(yielded.Exception);
                            result.Throw(yielded.Exception);
                            return result;
                        }
                    }
                }
            } catch(Exception e) {
                result.Throw(e);
            } finally {
                iterator?.Dispose();
            }
            return result;
        }
    }

    public static class Async {

        //--- Class Methods ---
        public static void Fork(Action action) {
            new Thread(() => action()) { IsBackground = true }.Start();
        }
    }
}
