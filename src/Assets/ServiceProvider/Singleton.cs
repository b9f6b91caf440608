/*
 * Generic singleton base for components. Instance finds an existing T in the scene, or creates a
 * persistent GameObject named after T that holds one. Awake destroys any later copy, so a single
 * instance survives scene loads. Once the application starts quitting, Instance returns null
 * instead of creating a new object.
 */
using UnityEngine;
 
public class SingletonMonoBehaviour<T> : MonoBehaviour where T : Component
{
    private static T instance;
    public static T Instance
    {
        get
        {
            if(Quitting)
            {
                return null;
            }
            
            if(instance == null)
            {
                instance = (T) FindObjectOfType(typeof (T));
                if(instance == null)
                {
                    SetupInstance();
                }
            }
            
            return instance;
        }
    }

    public virtual void Awake() 
    {
        RemoveDuplicates();

        // OnAwake runs only on the surviving instance, so subclasses put their setup there instead
        // of overriding Awake.
        if(instance == this)
        {
            OnAwake();
        }
    }

    private static void SetupInstance()
    {
        instance = (T) FindObjectOfType (typeof (T));
        if(instance == null)
        {
            GameObject gameObj = new GameObject();
            gameObj.name = typeof(T).Name;
            instance = gameObj.AddComponent<T>();
            DontDestroyOnLoad(gameObj);
        }
    }
     
    private void RemoveDuplicates()
    {
        // Keeps this object when no instance is recorded or when the recorded one lives on this
        // same GameObject. Otherwise the whole duplicate GameObject is destroyed, not just this
        // component.
        if(instance == null || (instance != null && instance.gameObject == this.gameObject))
        {
            instance = this as T;
            DontDestroyOnLoad(gameObject);
            return;
        }
        
        Destroy(gameObject);
    }

    protected virtual void OnAwake() {}
     
    public static bool Quitting { get; private set; }
    protected virtual void OnApplicationQuit()
    {
        Quitting = true;
    }
}
