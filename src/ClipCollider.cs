/*
 * Turns a collider on or off and saves that state only when it differs from the configured
 * starting state. Awake finds the collider if none is set and registers with SaveLoadManager.
 * Start applies startClipping, and loaded data goes through the same SetClipping path.
 */
using Elnevel.Saving;
using UnityEngine;

namespace Elnevel
{
  public class ClipCollider : MonoBehaviour, ISaveComponent
  {
    [SerializeField] private Collider collider;

    [SerializeField] private bool startClipping = true;

    private struct StateData
    {
      public bool active;
    }

    private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

    private bool isClipping;

    private const string loadId = "clipping";

    public string LoadID => loadId;

    public bool ShouldSave
    {
      get
      {
        return isClipping != startClipping;
      }
    }

    public SaveVersion SaveVersion => saveVersion;

    public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

    public object SaveData()
    {
      var data = new StateData();
      data.active = isClipping;

      return data;
    }

    /// <summary>
    /// Unboxes the saved struct; data of any other type throws InvalidCastException.
    /// </summary>
    public void LoadData(object dataIn)
    {
      var data = (StateData)dataIn;
      SetClipping(data.active);
    }

    private void Awake()
    {
      if (collider == null)
      {
        collider = GetComponent<Collider>();
      }

      SaveLoadManager.AddSaveComponent(gameObject, this);
    }

    private void Start()
    {
      SetClipping(startClipping);
    }

    /// <summary>
    /// Needs collider to be set, either in the inspector or by the lookup in Awake.
    /// </summary>
    public void SetClipping(bool clipping)
    {
      isClipping = clipping;
      collider.enabled = clipping;
    }

    private void OnDestroy()
    {
      SaveLoadManager.RemoveSaveObject(gameObject);
    }
  }
}
