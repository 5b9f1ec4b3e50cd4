/*
 * Describes a physics push: a force mode, strength and direction, plus a torque mode and a min/max
 * torque range. It comes both as an editable asset and as a plain struct that other data can
 * carry. PhysicsForceConfig.Create builds a struct from the asset, and the struct's ApplyValues
 * copies an asset into an existing value.
 */
namespace Elnevel
{
  using UnityEngine;

  [CreateAssetMenu(fileName = "Force", menuName = "Physics/Force")]
  public class PhysicsForceConfig : ScriptableObject
  {
    [SerializeField]
    private ForceMode forceMode = ForceMode.Impulse;

    [SerializeField]
    private float strength = 1f;

    [SerializeField]
    private Vector3 direction = new Vector3(0, 0, 1);

    [Header("Torque")]
    [SerializeField]
    private ForceMode torqueMode = ForceMode.Acceleration;

    [SerializeField]
    private Vector3 torqueMin;

    [SerializeField]
    private Vector3 torqueMax;

    public ForceMode ForceMode => forceMode;
    public float Strength => strength;
    public Vector3 Direction => direction;
    public ForceMode TorqueMode => torqueMode;
    public Vector3 TorqueMin => torqueMin;
    public Vector3 TorqueMax => torqueMax;

    /// <summary>
    /// Copies all six settings, so later edits to the asset do not change a struct already created.
    /// </summary>
    public PhysicsForceParams Create()
    {
      var param = new PhysicsForceParams
      {
        forceMode = forceMode,
        strength = strength,
        direction = direction,

        torqueMode = torqueMode,
        torqueMin = torqueMin,
        torqueMax = torqueMax,
      };

      return param;
    }
  }

  [System.Serializable]
  public struct PhysicsForceParams
  {
    public ForceMode forceMode;
    public float strength;
    public Vector3 direction;

    public ForceMode torqueMode;
    public Vector3 torqueMin;
    public Vector3 torqueMax;

    /// <summary>
    /// The shorter constructors use Impulse for force and Acceleration for torque, matching the
    /// asset's defaults, and leave the torque range at zero.
    /// </summary>
    public PhysicsForceParams(
      float strength,
      Vector3 direction)
    {
      forceMode = ForceMode.Impulse;
      this.strength = strength;
      this.direction = direction;
      torqueMode = ForceMode.Acceleration;
      torqueMin = Vector3.zero;
      torqueMax = Vector3.zero;
    }

    public PhysicsForceParams(
      ForceMode forceMode,
      float strength,
      Vector3 direction)
    {
      this.forceMode = forceMode;
      this.strength = strength;
      this.direction = direction;
      torqueMode = ForceMode.Acceleration;
      torqueMin = Vector3.zero;
      torqueMax = Vector3.zero;
    }

    public PhysicsForceParams(
      ForceMode forceMode,
      float strength,
      Vector3 direction,
      ForceMode torqueMode,
      Vector3 torqueMin,
      Vector3 torqueMax)
    {
      this.forceMode = forceMode;
      this.strength = strength;
      this.direction = direction;
      this.torqueMode = torqueMode;
      this.torqueMin = torqueMin;
      this.torqueMax = torqueMax;
    }

    /// <summary>
    /// Being a struct, this only changes the variable it is called on; calling it on a copy, such
    /// as a value returned from a property, leaves the original untouched.
    /// </summary>
    public void ApplyValues(PhysicsForceConfig config)
    {
      forceMode = config.ForceMode;
      strength = config.Strength;
      direction = config.Direction;

      torqueMode = config.TorqueMode;
      torqueMin = config.TorqueMin;
      torqueMax = config.TorqueMax;
    }

    /// <summary>
    /// Modes reset to default(ForceMode), which is ForceMode.Force rather than the Impulse or
    /// Acceleration the constructors choose.
    /// </summary>
    public void Clear()
    {
      forceMode = default;
      strength = 0;
      direction.x = 0;
      direction.y = 0;
      direction.z = 0;

      torqueMode = default;
      torqueMin.x = 0;
      torqueMin.y = 0;
      torqueMin.z = 0;
      torqueMax.x = 0;
      torqueMax.y = 0;
      torqueMax.z = 0;
    }
  }
}
