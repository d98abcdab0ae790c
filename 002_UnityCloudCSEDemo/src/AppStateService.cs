using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Cloud.CSEDemo
{
    /// <summary>
    /// Holds the state of the app and performs operations given a set of actions provided from events triggered in the UI.
    /// </summary>
    public class AppStateService : MonoBehaviour
    {
        
        LayoutService m_LayoutService;

        /// <summary>
        /// The state of the application.
        /// </summary>
        public enum AppState
        {
            Main,
            Streaming,
        };

        /// <summary>
        /// The current appstate.
        /// </summary>
        public AppState CurrentAppState {get; private set;}

        [Tooltip("The name of the streaming scene to load and unload.")]
        [SerializeField]
        string streamingSceneName;

        /// <summary>
        /// Callback delegate when the main scene has been loaded.
        /// </summary>
        public Action onMainSceneLoad;

        /// <summary>
        /// Callback delegate when the streaming scene has been loaded.
        /// </summary>
        public Action onStreamingSceneLoad;


        /// <summary>
        /// Initialize the service.
        /// </summary>
        /// <param name="layoutService">A LayoutService reference.</param>
        public void Initialize(LayoutService layoutService)
        {
            m_LayoutService = layoutService;
            // Called before the scene handlers are subscribed, so this first call only invokes
            // onMainSceneLoad directly.
            UpdateAppState(AppState.Main);

            // when the scene has finished loading, execute the streaming startup on the scene
            SceneManager.sceneLoaded += (scene, _) =>
            {
                // Scenes other than the streaming scene are ignored, because the scene events fire
                // for every scene.
                if (scene.name != streamingSceneName)
                {
                    return;
                }
                Debug.Log("Streaming scene loaded");
                onStreamingSceneLoad?.Invoke();
            };

            SceneManager.sceneUnloaded += scene =>
            {
                if (scene.name == streamingSceneName)
                {
                    // A switch back to Main that unloads the streaming scene raises onMainSceneLoad
                    // here, once the unload is done; UpdateAppState raises it only when there was
                    // nothing to unload.
                    onMainSceneLoad?.Invoke();
                }
            };
        }

        /// <summary>
        /// Set the current state of the app lifetime.
        /// </summary>
        /// <param name="newState">Set the new state of the app lifetime.</param>
        void UpdateAppState(AppState newState)
        {
            CurrentAppState = newState;
            
            // CurrentAppState changes right away, before the asynchronous load or unload has
            // finished.
            switch (newState)
            {
                case AppState.Main:
                    // on exiting the streaming scene, unload it to save resources;
                    if (SceneManager.GetSceneByName(streamingSceneName).isLoaded)
                    {
                        Debug.Log("Unloading streaming scene");
                        // The layout is closed only when the streaming scene was actually loaded.
                        SceneManager.UnloadSceneAsync(streamingSceneName);
                        m_LayoutService.CloseLayout();
                    }
                    else
                    {
                        onMainSceneLoad?.Invoke();
                    }
                    break;
                case AppState.Streaming:
                    // load the streaming scene up where the app will do its magic
                    Debug.Log("Loading streaming scene");
                    // Additive loading keeps the main scene, and the services on it, alive
                    // alongside the streaming scene.
                    SceneManager.LoadSceneAsync(streamingSceneName, LoadSceneMode.Additive);
                    break;
            }
        }

        /// <summary>
        /// Switch the scene to the streaming tool and load up required asset streams.
        /// </summary>
        public void StartStreaming()
        {
            UpdateAppState(AppState.Streaming);
        }

        /// <summary>
        /// Switches the scene to the project browser.
        /// </summary>
        public void StopStreaming()
        {
            UpdateAppState(AppState.Main);
        }
    }
}
