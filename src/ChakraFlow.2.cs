/*
 * Spins this object about its local Y axis at turn degrees per second, starting from phase.
 */
using UnityEngine;

namespace YoungNeji {
 public class ChakraFlow : MonoBehaviour {
  public float phase;
  public float turn = 540f;
  private void Update() => base.transform.localRotation = Quaternion.Euler(0f, this.phase + Time.time * this.turn, 0f);
 }
}
