using System;
using System.Linq;
using System.Threading.Tasks;

namespace TelsaLio
{
    /// <summary>
    /// Runs a job, stores its result, then runs the success or failed callback depending on that
    /// result. The return value is what the chosen callback reports.
    /// </summary>
    public class CallbackOperation<TResult>
    {
        private Func<TResult> job;
        private Func<bool> success;
        private Func<bool> failed;
        /// <summary>
        /// Stays default(TResult) until Invoke has run, and each later Invoke overwrites it.
        /// </summary>
        TResult _result = default(TResult);

        public CallbackOperation(Func<TResult> Job, Func<bool> Success = null, Func<bool> Failed = null)
        {
            job = Job;
            success = Success;
            failed = Failed;
        }
        /// <summary>
        /// if not completed the function that is set to default(TResult)
        /// </summary>
        /// <returns></returns>
        public TResult GetResult()
        {
            return _result;
        }

        public virtual Boolean Invoke(params object[] param)
        {
            // Calls the job through its delegate, so a lambda or instance method keeps its target.
            TResult result = (TResult)job.DynamicInvoke(param);
            _result = result;
            // A result counts as success when it is non-null and is either not a Boolean or is
            // true. A Boolean false, or a null reference result, goes to the failed callback.
            if (result != null && (result.GetType() != typeof(Boolean) || result.ToString() == Boolean.TrueString))
            {
                // The success callback gets the same arguments as the job; read the result with
                // GetResult.
                return success == null || (Boolean)success.DynamicInvoke(param);
            }
            // With no failed callback the call returns false. Otherwise it returns whatever the
            // failed callback returns, so a failed callback can report true.
            return failed != null && (Boolean)failed.DynamicInvoke(param);
        }
    }

    /// <summary>
    /// The typed forms below all use the same rule: a true or non-null non-Boolean result runs
    /// success, anything else runs failed. Only the number of arguments differs.
    /// </summary>
    public class CallbackOperation<T, TResult>
    {
        private Func<T, TResult> job;
        private Func<T, Boolean> success;
        private Func<T, Boolean> failed;
        TResult _result = default(TResult);

        public CallbackOperation(Func<T, TResult> Job, Func<T, Boolean> Success = null, Func<T, Boolean> Failed = null)
        {
            job = Job;
            success = Success;
            failed = Failed;
        }
        /// <summary>
        /// if not completed the function that is set to default(TResult)
        /// </summary>
        /// <returns></returns>
        public TResult GetResult()
        {
            return _result;
        }

        /// <summary>
        /// Runs the task and returns true if it was successful. So T = source of data, TResult is the return type
        /// Will automatically run a success or fail again based on the return of the job. So if your run a check to pass/fail before talking to the device it will automatically
        /// finish the process and run fail or success based on your set callback functions. then return true or false that it ran to success or error.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public virtual Boolean Invoke(T t)
        {
            // Unlike the parameterless form, the job is called directly, so lambdas and instance
            // methods work.
            TResult result = job(t);
            _result = result;
            // For a value type TResult other than Boolean, such as int, the null test never fails,
            // so any value including zero takes the success path.
            if (result != null && (result.GetType() != typeof(Boolean) || result.ToString() == Boolean.TrueString))
            {
                // A missing success callback means success. The callback gets only the input, not
                // the job's result; read the result with GetResult.
                return success == null || success.Invoke(t);
            }
            // A missing failed callback makes the whole call report false, so the caller sees the
            // job as failed.
            return failed != null && failed.Invoke(t);
        }
    }
    public class CallbackOperation<T1, T2, TResult>
    {
        private Func<T1, T2, TResult> job;
        private Func<T1, T2, Boolean> success;
        private Func<T1,T2, Boolean> failed;
        TResult _result = default(TResult);

        public CallbackOperation(Func<T1, T2, TResult> Job, Func<T1, T2, Boolean> Success = null, Func<T1, T2, Boolean> Failed = null)
        {
            job = Job;
            success = Success;
            failed = Failed;
        }
        /// <summary>
        /// if not completed the function that is set to default(TResult)
        /// </summary>
        /// <returns></returns>
        public TResult GetResult()
        {
            return _result;
        }

        /// <summary>
        /// Runs the task and returns true if it was successful. So T = source of data, TResult is the return type
        /// Will automatically run a success or fail again based on the return of the job. So if your run a check to pass/fail before talking to the device it will automatically
        /// finish the process and run fail or success based on your set callback functions. then return true or false that it ran to success or error.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public virtual Boolean Invoke(T1 t1,T2 t2)
        {
            TResult result = job(t1,t2);
            _result = result;
            if (result != null && (result.GetType() != typeof(Boolean) || result.ToString() == Boolean.TrueString))
            {
                return success == null || success.Invoke(t1,t2);
            }
            return failed != null && failed.Invoke(t1,t2);
        }
    }

    public class CallbackOperation<T1, T2,T3, TResult>
    {
        private Func<T1, T2,T3, TResult> job;
        private Func<T1, T2,T3, Boolean> success;
        private Func<T1, T2,T3, Boolean> failed;
        TResult _result = default(TResult);

        public CallbackOperation(Func<T1, T2,T3, TResult> Job, Func<T1, T2,T3, Boolean> Success = null, Func<T1, T2,T3, Boolean> Failed = null)
        {
            job = Job;
            success = Success;
            failed = Failed;
        }
        /// <summary>
        /// if not completed the function that is set to default(TResult)
        /// </summary>
        /// <returns></returns>
        public TResult GetResult()
        {
            return _result;
        }

        /// <summary>
        /// Runs the task and returns true if it was successful. So T = source of data, TResult is the return type
        /// Will automatically run a success or fail again based on the return of the job. So if your run a check to pass/fail before talking to the device it will automatically
        /// finish the process and run fail or success based on your set callback functions. then return true or false that it ran to success or error.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public virtual Boolean Invoke(T1 t1, T2 t2, T3 t3)
        {
            TResult result = job(t1, t2,t3);
            _result = result;
            if (result != null && (result.GetType() != typeof(Boolean) || result.ToString() == Boolean.TrueString))
            {
                return success == null || success.Invoke(t1, t2,t3);
            }
            return failed != null && failed.Invoke(t1, t2, t3);
        }
    }


    /// <summary>
    /// Same rule as the synchronous form, but it awaits the job first. The callbacks themselves
    /// still run synchronously.
    /// </summary>
    public class AsyncCallbackOperation<T1, T2, T3, TResult>
    {
        private Func<T1, T2, T3, Task<TResult>> job;
        private Func<T1, T2, T3, Boolean> success;
        private Func<T1, T2, T3, Boolean> failed;
        TResult _result = default(TResult);

        public AsyncCallbackOperation(Func<T1, T2, T3, Task<TResult>> Job, Func<T1, T2, T3, Boolean> Success = null, Func<T1, T2, T3, Boolean> Failed = null)
        {
            job = Job;
            success = Success;
            failed = Failed;
        }
        /// <summary>
        /// if not completed the function that is set to default(TResult)
        /// </summary>
        /// <returns></returns>
        public TResult GetResult()
        {
            return _result;
        }

        /// <summary>
        /// Runs the task and returns true if it was successful. So T = source of data, TResult is the return type
        /// Will automatically run a success or fail again based on the return of the job. So if your run a check to pass/fail before talking to the device it will automatically
        /// finish the process and run fail or success based on your set callback functions. then return true or false that it ran to success or error.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public virtual async Task<Boolean> Invoke(T1 t1, T2 t2, T3 t3)
        {
            // An exception thrown by the job's task comes out here, and then neither callback runs
            // and the stored result is left unchanged.
            TResult result = await job(t1, t2, t3);
            _result = result;
            if (result != null && (result.GetType() != typeof(Boolean) || result.ToString() == Boolean.TrueString))
            {
                return success == null || success.Invoke(t1, t2, t3);
            }
            return failed != null && failed.Invoke(t1, t2, t3);
        }
    }

    public class CallbackOperation<T1, T2, T3, T4, TResult>
    {
        private Func<T1, T2, T3, T4, TResult> job;
        private Func<T1, T2, T3, T4, Boolean> success;
        private Func<T1, T2, T3, T4, Boolean> failed;
        TResult _result = default(TResult);

        public CallbackOperation(Func<T1, T2, T3, T4, TResult> Job, Func<T1, T2, T3, T4, Boolean> Success = null, Func<T1, T2, T3, T4, Boolean> Failed = null)
        {
            job = Job;
            success = Success;
            failed = Failed;
        }
        /// <summary>
        /// if not completed the function that is set to default(TResult)
        /// </summary>
        /// <returns></returns>
        public TResult GetResult()
        {
            return _result;
        }

        /// <summary>
        /// Runs the task and returns true if it was successful. So T = source of data, TResult is the return type
        /// Will automatically run a success or fail again based on the return of the job. So if your run a check to pass/fail before talking to the device it will automatically
        /// finish the process and run fail or success based on your set callback functions. then return true or false that it ran to success or error.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public virtual Boolean Invoke(T1 t1, T2 t2, T3 t3, T4 t4)
        {
            TResult result = job(t1, t2, t3,t4);
            _result = result;
            if (result != null && (result.GetType() != typeof(Boolean) || result.ToString() == Boolean.TrueString))
            {
                return success == null || success.Invoke(t1, t2, t3,t4);
            }
            return failed != null && failed.Invoke(t1, t2, t3,t4);
        }
    }
    public class AsyncCallbackOperation<T1, T2, T3, T4, TResult>
    {
        private Func<T1, T2, T3, T4, Task<TResult>> job;
        private Func<T1, T2, T3, T4, Boolean> success;
        private Func<T1, T2, T3, T4, Boolean> failed;
        TResult _result = default(TResult);

        public AsyncCallbackOperation(Func<T1, T2, T3, T4, Task<TResult>> Job, Func<T1, T2, T3, T4, Boolean> Success = null, Func<T1, T2, T3, T4, Boolean> Failed = null)
        {
            job = Job;
            success = Success;
            failed = Failed;
        }
        /// <summary>
        /// if not completed the function that is set to default(TResult)
        /// </summary>
        /// <returns></returns>
        public TResult GetResult()
        {
            return _result;
        }

        /// <summary>
        /// Runs the task and returns true if it was successful. So T = source of data, TResult is the return type
        /// Will automatically run a success or fail again based on the return of the job. So if your run a check to pass/fail before talking to the device it will automatically
        /// finish the process and run fail or success based on your set callback functions. then return true or false that it ran to success or error.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public virtual async Task<Boolean> Invoke(T1 t1, T2 t2, T3 t3, T4 t4)
        {
            TResult result = await job(t1, t2, t3, t4);
            _result = result;
            if (result != null && (result.GetType() != typeof(Boolean) || result.ToString() == Boolean.TrueString))
            {
                return success == null || success.Invoke(t1, t2, t3,t4);
            }
            return failed != null && failed.Invoke(t1, t2, t3, t4);
        }
    }
    public class CallbackOperation<T1, T2, T3, T4,T5, TResult>
    {
        private Func<T1, T2, T3, T4,T5, TResult> job;
        private Func<T1, T2, T3, T4,T5, Boolean> success;
        private Func<T1, T2, T3, T4, T5, Boolean> failed;
        TResult _result = default(TResult);

        public CallbackOperation(Func<T1, T2, T3, T4,T5, TResult> Job, Func<T1, T2, T3, T4,T5, Boolean> Success = null, Func<T1, T2, T3, T4,T5, Boolean> Failed = null)
        {
            job = Job;
            success = Success;
            failed = Failed;
        }
        /// <summary>
        /// if not completed the function that is set to default(TResult)
        /// </summary>
        /// <returns></returns>
        public TResult GetResult()
        {
            return _result;
        }

        /// <summary>
        /// Runs the task and returns true if it was successful. So T = source of data, TResult is the return type
        /// Will automatically run a success or fail again based on the return of the job. So if your run a check to pass/fail before talking to the device it will automatically
        /// finish the process and run fail or success based on your set callback functions. then return true or false that it ran to success or error.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public virtual Boolean Invoke(T1 t1, T2 t2, T3 t3, T4 t4,T5 t5)
        {
            TResult result = job(t1, t2, t3, t4,t5);
            _result = result;
            if (result != null && (result.GetType() != typeof(Boolean) || result.ToString() == Boolean.TrueString))
            {
                return success == null || success.Invoke(t1, t2, t3,t4,t5);
            }
            return failed != null && failed.Invoke(t1, t2, t3,t4,t5);
        }
    }
    public class AsyncCallbackOperation<T1, T2, T3, T4,T5, TResult>
    {
        private Func<T1, T2, T3, T4,T5, Task<TResult>> job;
        private Func<T1, T2, T3, T4,T5, Boolean> success;
        private Func<T1, T2, T3, T4, T5, Boolean> failed;
        TResult _result = default(TResult);

        public AsyncCallbackOperation(Func<T1, T2, T3, T4,T5, Task<TResult>> Job, Func<T1, T2, T3, T4,T5, Boolean> Success = null, Func<T1, T2, T3, T4,T5, Boolean> Failed = null)
        {
            job = Job;
            success = Success;
            failed = Failed;
        }
        /// <summary>
        /// if not completed the function that is set to default(TResult)
        /// </summary>
        /// <returns></returns>
        public TResult GetResult()
        {
            return _result;
        }

        /// <summary>
        /// Runs the task and returns true if it was successful. So T = source of data, TResult is the return type
        /// Will automatically run a success or fail again based on the return of the job. So if your run a check to pass/fail before talking to the device it will automatically
        /// finish the process and run fail or success based on your set callback functions. then return true or false that it ran to success or error.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public virtual async Task<Boolean> Invoke(T1 t1, T2 t2, T3 t3, T4 t4, T5 t5)
        {
            TResult result = await job(t1, t2, t3, t4,t5);
            _result = result;
            if (result != null && (result.GetType() != typeof(Boolean) || result.ToString() == Boolean.TrueString))
            {
                return success == null || success.Invoke(t1, t2, t3, t4,t5);
            }
            return failed != null && failed.Invoke(t1, t2, t3, t4, t5);
        }
    }

    public class CallbackOperation<T1, T2, T3, T4, T5, T6, TResult>
    {
        private Func<T1, T2, T3, T4, T5, T6, TResult> job;
        private Func<T1, T2, T3, T4, T5, T6, Boolean> success;
        private Func<T1, T2, T3, T4, T5, T6, Boolean> failed;
        TResult _result = default(TResult);

        public CallbackOperation(Func<T1, T2, T3, T4, T5, T6, TResult> Job, Func<T1, T2, T3, T4, T5, T6, Boolean> Success = null, Func<T1, T2, T3, T4, T5, T6, Boolean> Failed = null)
        {
            job = Job;
            success = Success;
            failed = Failed;
        }
        /// <summary>
        /// if not completed the function that is set to default(TResult)
        /// </summary>
        /// <returns></returns>
        public TResult GetResult()
        {
            return _result;
        }

        /// <summary>
        /// Runs the task and returns true if it was successful. So T = source of data, TResult is the return type
        /// Will automatically run a success or fail again based on the return of the job. So if your run a check to pass/fail before talking to the device it will automatically
        /// finish the process and run fail or success based on your set callback functions. then return true or false that it ran to success or error.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public virtual Boolean Invoke(T1 t1, T2 t2, T3 t3, T4 t4, T5 t5, T6 t6)
        {
            TResult result = job(t1, t2, t3, t4, t5, t6);
            _result = result;
            if (result != null && (result.GetType() != typeof(Boolean) || result.ToString() == Boolean.TrueString))
            {
                return success == null || success.Invoke(t1, t2, t3, t4, t5,t6);
            }
            return failed != null && failed.Invoke(t1, t2, t3, t4, t5,t6);
        }
    }
    public class CallbackOperation<T1, T2, T3, T4, T5, T6,T7, TResult>
    {
        private Func<T1, T2, T3, T4, T5, T6,T7,TResult> job;
        private Func<T1, T2, T3, T4, T5, T6,T7, Boolean> success;
        private Func<T1, T2, T3, T4, T5, T6,T7, Boolean> failed;
        TResult _result = default(TResult);

        public CallbackOperation(Func<T1, T2, T3, T4, T5, T6,T7,TResult> Job, Func<T1, T2, T3, T4, T5, T6,T7, Boolean> Success = null, Func<T1, T2, T3, T4, T5, T6,T7, Boolean> Failed = null)
        {
            job = Job;
            success = Success;
            failed = Failed;
        }
        /// <summary>
        /// if not completed the function that is set to default(TResult)
        /// </summary>
        /// <returns></returns>
        public TResult GetResult()
        {
            return _result;
        }

        /// <summary>
        /// Runs the task and returns true if it was successful. So T = source of data, TResult is the return type
        /// Will automatically run a success or fail again based on the return of the job. So if your run a check to pass/fail before talking to the device it will automatically
        /// finish the process and run fail or success based on your set callback functions. then return true or false that it ran to success or error.
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public virtual Boolean Invoke(T1 t1, T2 t2, T3 t3, T4 t4, T5 t5, T6 t6,T7 t7)
        {
            TResult result = job(t1, t2, t3, t4, t5, t6, t7);
            _result = result;
            if (result != null && (result.GetType() != typeof(Boolean) || result.ToString() == Boolean.TrueString))
            {
                return success == null || success.Invoke(t1, t2, t3, t4, t5, t6,t7);
            }
            return failed != null && failed.Invoke(t1, t2, t3, t4, t5, t6,t7);
        }
    }

}
