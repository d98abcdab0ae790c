/*
 * Serves as the single persistent root for the app's services. In Awake it keeps the first
 * instance, builds an override material factory by invoking a non-public method on a loaded
 * resource, and collects each service component from its own hierarchy. It then starts
 * asynchronous initialization that runs the services' Initialize methods in dependency order. That
 * step completes InitializationTcs with true, or faults it with the thrown exception, so other
 * code can await readiness.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Unity.Cloud.DataStreaming.Runtime;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// The lowest execution order makes this Awake run before other scripts' Awake, so they can
    /// read Instance and its services.
    /// </summary>
    [DefaultExecutionOrder(int.MinValue)]
    public class ProjectContext : MonoBehaviour
    {
        PlatformServicesInitialization m_PlatformServicesInitialization;

        public static ProjectContext Instance { get; private set; }
        
        public AppStateService AppStateService { get; private set; }
        
        public AssetService AssetService { get; private set; }

        public IdentityService IdentityService { get; private set; }
        
        public LayoutService LayoutService { get; private set; }
        
        public LocaleService LocaleService { get; private set; }
        
        public TaskCompletionSource<bool> InitializationTcs { get; private set; }
        
        /// <summary>
        /// Stays null when the resource or its method cannot be found.
        /// </summary>
        public StreamingMaterialFactory overrideDefaultMaterialFactory;
        
        [Tooltip("Indicates whether the current user is a guest")]
        [field: SerializeField]
        public bool IsGuest { get; set; } = false;
        
        public ScreenshotService ScreenshotService { get; private set; }

        void Awake()
        {
            // A second copy, for example from reloading a scene that holds this object, destroys
            // its whole GameObject and leaves the first one in place.
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }

            // Logging stays on only in development builds and the editor.
            Debug.unityLogger.logEnabled = Debug.isDebugBuild;
            
            Instance = this;
            DontDestroyOnLoad(gameObject);

            var defaultMaterialFactory = Resources.Load("URP Material Factory");
            // On failure this returns before InitializationTcs is created and the services are
            // looked up, so those properties stay null.
            if (defaultMaterialFactory == null)
            {
                Debug.LogError("Failed to load URP Material Factory from Resources.");
                return;
            }
            
            // Using reflection to access the private method
            var method = defaultMaterialFactory.GetType().GetMethod("InstantiateWithSpecialMaterials", 
                BindingFlags.NonPublic | BindingFlags.Instance);

            if (method != null)
            {
                // The method is invoked with no arguments and its result cast to
                // StreamingMaterialFactory; a result of any other type throws InvalidCastException
                // here.
                overrideDefaultMaterialFactory = (StreamingMaterialFactory)method.Invoke(defaultMaterialFactory, null);
                if (overrideDefaultMaterialFactory != null)
                {
                    Debug.Log("overrideDefaultMaterialFactory assigned successfully.");
                }
                else
                {
                    Debug.LogError("Failed to instantiate the material factory.");
                }
            }
            else
            {
                Debug.LogError("Failed to find the InstantiateWithSpecialMaterials method.");
            }
            
            // Created before initialization starts, so anything awaiting it sees the single final
            // result.
            InitializationTcs = new TaskCompletionSource<bool>();

            // GetComponentInChildren searches this GameObject first and then its children,
            // returning null when no match is found.
            IdentityService = transform.GetComponentInChildren<IdentityService>();
            ScreenshotService = transform.GetComponentInChildren<ScreenshotService>();
            LocaleService = transform.GetComponentInChildren<LocaleService>();
            AssetService = transform.GetComponentInChildren<AssetService>();
            LayoutService = transform.GetComponentInChildren<LayoutService>();
            AppStateService = transform.GetComponentInChildren<AppStateService>();
            
            InitializePlatformServices();
        }

        /// <summary>
        /// This is async void, so an exception here is handed to everything awaiting
        /// InitializationTcs instead of to a caller.
        /// </summary>
        async void InitializePlatformServices()
        {
            try
            {
                // Locale setup runs before the first await, so strings resolve in the stored
                // language even while platform services are still starting.
                LocaleService.Initialize();

                m_PlatformServicesInitialization = transform.GetComponentInChildren<PlatformServicesInitialization>();
                // Everything after this await continues once platform services finish; a failure
                // skips the rest and goes to the catch.
                await m_PlatformServicesInitialization.Initialize();

                IdentityService.InitializeAuthenticator();
                // The order follows the dependencies passed in: assets need identity and
                // screenshots, layout needs assets and app state, and app state then receives the
                // finished layout.
                AssetService.Initialize(IdentityService, ScreenshotService);
                LayoutService.Initialize(AssetService, AppStateService);
                AppStateService.Initialize(LayoutService);

                InitializationTcs.SetResult(true);
            }
            catch (Exception e)
            {
                InitializationTcs.SetException(e);
            }
        }
    }
}
