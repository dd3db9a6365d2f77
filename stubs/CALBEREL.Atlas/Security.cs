// Stand-in for the Atlas server's authentication (CALBEREL.Atlas.Security): the token stack of a
// thread, the identity of the current call that the host sets, and the registry of secured classes.
using System;
using System.Collections.Generic;
using System.Threading;

namespace CALBEREL.Atlas.Security
{
    /// <summary>
    /// The identity of a client.
    /// </summary>
    public class ATClientIdentity
    {
        public ATGuid UserGuid { get; set; }

        public string Fullname { get; set; }
    }

    /// <summary>
    /// Authentication of the current call.
    /// </summary>
    public static class ATAuthenticationServices
    {
        [ThreadStatic]
        private static Stack<string> t_tokens;

        private static readonly AsyncLocal<ATClientIdentity> s_clientIdentity = new AsyncLocal<ATClientIdentity>();

        /// <summary>
        /// The identity of the current call; the host sets it.
        /// </summary>
        public static ATClientIdentity ClientIdentity
        {
            get { return s_clientIdentity.Value; }
            set { s_clientIdentity.Value = value; }
        }

        /// <summary>
        /// The thread acts as the system until the token is popped.
        /// </summary>
        public static void PushSystemToken()
        {
            (t_tokens ?? (t_tokens = new Stack<string>())).Push("System");
        }

        public static void PopAuthenticationToken()
        {
            t_tokens.Pop();
        }

        internal static void Clear()
        {
            t_tokens = null;
            ClientIdentity = null;
        }
    }

    /// <summary>
    /// The authentication context of a thread.
    /// </summary>
    public static class AuthenticationCallContext
    {
        /// <summary>
        /// Clears the context that a worker thread has taken over from its creator.
        /// </summary>
        public static void DeleteContext()
        {
            ATAuthenticationServices.Clear();
        }
    }

    /// <summary>
    /// Registry of the classes whose objects are secured.
    /// </summary>
    public class ATSecurityManager
    {
        public static readonly ATSecurityManager Instance = new ATSecurityManager();

        private readonly HashSet<Type> m_securedClasses = new HashSet<Type>();

        public void RegisterSecuredClass(Type a_type)
        {
            lock (m_securedClasses)
            {
                m_securedClasses.Add(a_type);
            }
        }
    }
}
