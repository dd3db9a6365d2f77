// Stand-in for the Atlas server's module loader (CALBEREL.Atlas.Loader): the module base class,
// the loaded modules, the core "Atlas" module that hands out the user manager, and the object factory
// (a Unity 5 container). A plain host: no module discovery, no licensing of modules.
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.User;
using Unity;

namespace CALBEREL.Atlas.Loader
{
    /// <summary>
    /// Result of a module's init.
    /// </summary>
    public enum ATModuleInitResult
    {
        Successful,
        Failed
    }

    /// <summary>
    /// State of a module.
    /// </summary>
    public enum ATModuleState
    {
        NotInitialized,
        InitSuccessful,
        InitFailed
    }

    /// <summary>
    /// Base of every module that the Atlas server loads.
    /// </summary>
    public abstract class ATModuleInfo
    {
        public abstract string ModuleId { get; }

        public abstract string ModuleName { get; }

        public ATModuleState State { get; private set; }

        /// <summary>
        /// Initialises the module.
        /// </summary>
        public ATModuleInitResult Init()
        {
            ATModuleInitResult result = InitInternal();
            State = result == ATModuleInitResult.Successful ? ATModuleState.InitSuccessful : ATModuleState.InitFailed;
            return result;
        }

        public void Stop()
        {
            StopInternal();
        }

        public object GetObject(string a_name)
        {
            return GetObjectInternal(a_name);
        }

        protected virtual ATModuleInitResult InitInternal()
        {
            return ATModuleInitResult.Successful;
        }

        protected virtual void StopInternal()
        {
        }

        protected virtual object GetObjectInternal(string a_name)
        {
            return null;
        }
    }

    /// <summary>
    /// The modules that the host has loaded.
    /// </summary>
    public static class ATLoaderServices
    {
        public const string ModuleIdAtlas = "Atlas";

        public const string ObjectNameUserManager = "UserManager";

        /// <summary>
        /// The loaded modules.
        /// </summary>
        public static readonly List<ATModuleInfo> Modules = new List<ATModuleInfo>();

        /// <summary>
        /// Asks the loaded module with the id a_moduleId for its object a_name.
        /// </summary>
        public static object GetObject(string a_moduleId, string a_name)
        {
            ATModuleInfo module = Modules.LastOrDefault(a_module => a_module.ModuleId == a_moduleId);
            return module == null ? null : module.GetObject(a_name);
        }
    }

    /// <summary>
    /// The core module of the Atlas server, as far as the message store uses it: it hands out the user manager.
    /// </summary>
    public class ATCoreModuleInfo : ATModuleInfo
    {
        private readonly IATUserManager m_userManager;

        public ATCoreModuleInfo(IATUserManager a_userManager)
        {
            m_userManager = a_userManager;
        }

        public override string ModuleId
        {
            get { return ATLoaderServices.ModuleIdAtlas; }
        }

        public override string ModuleName
        {
            get { return "Atlas"; }
        }

        protected override object GetObjectInternal(string a_name)
        {
            return a_name == ATLoaderServices.ObjectNameUserManager ? m_userManager : null;
        }
    }

    /// <summary>
    /// Holds the server's object container.
    /// </summary>
    public class ATObjectFactory
    {
        public static readonly ATObjectFactory Instance = new ATObjectFactory();

        private readonly IUnityContainer m_serverObjectConfiguration = new UnityContainer();

        /// <summary>
        /// The container through which the modules share their objects.
        /// </summary>
        public IUnityContainer ServerObjectConfiguration
        {
            get { return m_serverObjectConfiguration; }
        }
    }
}
