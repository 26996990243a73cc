/*
 * CounterStreak draws a brief arched glow line between two points, shrinks its width to zero over
 * 0.18 s and then destroys it. A static counter caps live streaks. MovingFixture04 swings a Pin's
 * point left and right around where it started.
 */
using RoR2;
using RoR2.Skills;
using EntityStates;
using EntityStates.GolemMonster;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using BepInEx;
using BepInEx.Configuration;
using System.Runtime.CompilerServices;
using Object = UnityEngine.Object;

namespace YoungNeji
{
    /// <summary>Short-lived bright three-point streak. At most 16 are live at once.</summary>
    public class CounterStreak : MonoBehaviour
    {
        /// <summary>
        /// Emit increments this and OnDestroy decrements it. Calls made while 16 streaks are live
        /// are dropped.
        /// </summary>
        static int live;
        LineRenderer line;float born;
        void OnDestroy()=>live--;
        /// <summary>
        /// The middle point sits 0.25 above the midpoint so the line arches. The 0.18 s destroy
        /// delay matches the fade in Update.
        /// </summary>
        public static void Emit(Vector3 start, Vector3 end)
        {if(live>=16)return;live++;var fx=new GameObject("Neji chakra counter streak");var s=fx.AddComponent<CounterStreak>();s.born=Time.time;s.line=fx.AddComponent<LineRenderer>();s.line.sharedMaterial=Feedback.glow;s.line.positionCount=3;s.line.SetPositions(new[]{start,Vector3.Lerp(start,end,.5f)+Vector3.up*.25f,end});s.line.startColor=new Color(.7f,.95f,1,.9f);s.line.endColor=new Color(.4f,.8f,1,.5f);s.line.widthMultiplier=.12f;Destroy(fx,.18f);}
        /// <summary>
        /// Width falls linearly with age. At 0.09 s it is 0.06, and it reaches zero as the object
        /// is destroyed.
        /// </summary>
        void Update(){line.widthMultiplier=.12f*Mathf.Clamp01(1-(Time.time-born)/.18f);}
    }

    /// <summary>Moves the pinned point side to side along a sine wave.</summary>
    public class MovingFixture04:MonoBehaviour{
        Vector3 origin;float born;
        /// <summary>
        /// The origin is read once. Start reads Pin without a null check, so a Pin must be present
        /// by then.
        /// </summary>
        void Start(){var pin=GetComponent<Pin>();origin=pin.point;born=Time.time;}
        /// <summary>
        /// Offset is 1.5·sin(1.2·t) along world x, a period of about 5.2 s. It is always measured
        /// from the stored origin, so it never drifts.
        /// </summary>
        void FixedUpdate(){var pin=GetComponent<Pin>();if(pin)pin.point=origin+Vector3.right*Mathf.Sin((Time.time-born)*1.2f)*1.5f;}
    }
}
