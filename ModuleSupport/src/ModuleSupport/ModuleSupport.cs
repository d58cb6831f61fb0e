using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;


namespace ModuleSupport
{
    [Serializable]
    internal class ModuleLoadException : Exception
    {
        /// <summary>
        /// Prefix for messages where handling the load failure itself failed.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception " +
                                     "that caused the C++ module to fail to load.\n";

        protected ModuleLoadException(SerializationInfo info, StreamingContext context)
              : base(info, context)
        {
        }

        public ModuleLoadException(string message, Exception innerException)
            : base(message, innerException) { }

        public ModuleLoadException(string message)
            : base(message) { }
    }

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        // Serialization constants
        private const string NestedExceptionElement = "NestedException";

        // The string template for ToString()
        private const string formatString = "\n{0}: {1}" +
                                            "\n--- Start of primary exception ---" +
                                            "\n{2}" +
                                            "\n--- End of primary exception ---" +
                                            "\n\n--- Start of nested exception ---" +
                                            "\n{3}" +
                                            "\n--- End of nested exception ---\n";

        // Exception object that was encountered when trying to handle
        // a C++ module load exception
        private Exception _NestedException;

        // Serialization ctor
        protected ModuleLoadExceptionHandlerException(SerializationInfo info,
                                                      StreamingContext context)
            : base(info, context)
        {
            // Reads back the value stored under the same key by GetObjectData. The two must stay
            // in step, or deserialization loses or fails on the nested exception.
            _NestedException = (Exception)info.GetValue(NestedExceptionElement,
                                                        typeof(Exception));
        }

        // Ctor that takes an inner and a nested exception
        public ModuleLoadExceptionHandlerException(string message, Exception innerException,
                                                   Exception nestedException)
            : base(message, innerException)
        {
            _NestedException = nestedException;
        }

        // The exception thrown when the C++ failure handler had a problem handling
        // another exception
        public Exception NestedException
        {
            get { return _NestedException; }
            set { _NestedException = value; }
        }

        // Return a string reprenting this exception
        public override string ToString()
        {
            string nestedExceptionString;
            string innerExceptionString;

            // Inner exception
            if (InnerException != null)
                innerExceptionString = InnerException.ToString();
            else
                innerExceptionString = String.Empty;

            // Nested exception
            if (NestedException != null)
                nestedExceptionString = NestedException.ToString();
            else
                nestedExceptionString = String.Empty;

            // Format the string based on the members and return it
            return String.Format(formatString, GetType(), Message ?? String.Empty,
                                 innerExceptionString ?? String.Empty,
                                 nestedExceptionString ?? String.Empty);
        }

        // Needed in order to properly serialize the structure
        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Stored with the declared type Exception so the serialization constructor can cast it
            // back.
            info.AddValue(NestedExceptionElement, NestedException, typeof(Exception));
        }
    }

    /// <summary>
    /// Process-wide stack of cleanup handlers. Enumerating a Stack yields the most recently pushed
    /// handler first, so cleanups run in reverse order of registration.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        private static readonly object _Lock = new object();

        // The one and only instance which keeps track of all static destructors in this
        // module
        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        // Add an uninitializer to the stack
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool acquired = false;
            try
            {
                // Marks the try/finally as a constrained region so the finally's Monitor.Exit is
                // prepared ahead and runs even under resource pressure.
                RuntimeHelpers.PrepareConstrainedRegions();
                // The ref flag records whether the lock was really taken, so Exit is called only
                // by an owner.
                Monitor.Enter(_Lock, ref acquired);

                // Prepare the delegate so it can run during the process exit notification
                RuntimeHelpers.PrepareDelegate(handler);

                // Add it to the stack
                Push(handler);
            }
            finally
            {
                if (acquired) Monitor.Exit(_Lock);
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler singletonDestructor =
               new EventHandler(SingletonDomainUnload);

            // Hooked to both events so the handlers run whether the domain unloads or the process
            // exits.
            AppDomain.CurrentDomain.DomainUnload += singletonDestructor;

            AppDomain.CurrentDomain.ProcessExit += singletonDestructor;
        }

        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            // Holds the lock for the whole walk, so AddHandler cannot change the stack
            // mid-enumeration. A handler that throws stops the remaining ones.
            bool acquired = false;
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(_Lock, ref acquired);

                foreach (EventHandler destructor in this)
                {
                    // Run the next static destructor
                    destructor(source, arguments);
                }
            }
            finally
            {
                if (acquired) Monitor.Exit(_Lock);
            }
        }
    }
}
