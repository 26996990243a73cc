/*
 * Sways the Pin's point sideways from its starting position, ±1.5 units along world X, as a sine.
 */
using UnityEngine;
namespace YoungNeji { public class MovingFixture04 : MonoBehaviour {
    Vector3 origin; float born;
    void Start(){var p=GetComponent<Pin>(); origin=p.point; born=Time.time;}
    void FixedUpdate(){var p=GetComponent<Pin>(); if(p)p.point=origin+Vector3.right*Mathf.Sin((Time.time-born)*1.2f)*1.5f;}
}}
