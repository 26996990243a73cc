/*
 * Turns a deflected enemy projectile into a homing return shot, and swallows a beetle guard's
 * ground wave in exchange for a counter. Begin takes over the projectile: it disables its own
 * movement, collision and damage parts, gives it to Neji's side and parks it at the contact point.
 * From then on ControlledReturn053 moves it by hand on the server. GuardWave runs instead for
 * matching waves; it returns true once the wave is handled, and false when the caller should treat
 * it as an ordinary projectile.
 */
using BepInEx;
using RoR2;
using RoR2.Projectile;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
namespace YoungNeji {
	/// <summary>
	/// The resolved flag makes Finish run once; after that FixedUpdate does nothing until the
	/// object is gone.
	/// </summary>
	public class ControlledReturn053 : MonoBehaviour {
		CharacterBody owner, attacker;
		Vector3 direction; float speed, damage, proc, until; bool resolved; Rigidbody rb;
		public static void Begin(ProjectileController p, NejiBody n, CharacterBody source, Vector3 contact, float incomingSpeed) {
			ProjectileDamage damageInfo=p.GetComponent<ProjectileDamage>(); var state=p.gameObject.AddComponent<ControlledReturn053>();
			// Speed and damage are scaled from the incoming shot: 40 speed and 12 damage become 80
			// and 60. The projectile's own damage is set to 0 so only this component deals the
			// hit, and the shot expires 4 seconds later.
			state.owner=n.body; state.attacker=source; state.speed=incomingSpeed*2; state.damage=damageInfo.damage*5; state.proc=p.procCoefficient; state.until=Time.time+4; state.rb=p.GetComponent<Rigidbody>(); float original=damageInfo.damage; damageInfo.damage=0;
			// With colliders off, the projectile's own impact logic never fires, so the casts in
			// FixedUpdate decide every hit.
			foreach(var collider in p.GetComponents<Collider>()) collider.enabled=false;
			foreach(MonoBehaviour behavior in p.GetComponents<MonoBehaviour>()) if(behavior is ProjectileSimple||behavior is ProjectileStickOnImpact||behavior is ProjectileOverlapAttack||behavior is ProjectileImpactExplosion||behavior is ProjectileSteerTowardTarget||behavior is ProjectileDirectionalTargetFinder) behavior.enabled=false;
			p.IgnoreCollisionsWithOwner(false);
			// SetOwner is looked up by reflection; if it is absent, the owner field is assigned
			// directly instead.
			var setOwner=typeof(ProjectileController).GetMethod("SetOwner"); if(setOwner!=null)setOwner.Invoke(p,new object[]{n.gameObject}); else p.owner=n.gameObject;
			p.teamFilter.teamIndex=n.body.teamComponent.teamIndex;
			var stuck=p.GetComponent<ProjectileStickOnImpact>(); if(stuck)stuck.Detach(); p.transform.SetParent(null,true); p.transform.position=contact;
			// A kinematic body without gravity keeps physics from moving the shot, so only
			// FixedUpdate positions it.
			if(state.rb){state.rb.useGravity=false; state.rb.velocity=Vector3.zero; state.rb.isKinematic=true; state.rb.position=contact;}
			state.Aim(); Feedback.Emit(2,contact,source.corePosition,.60f);
			Diagnostics03.Write("BRASS_RETURN projectile="+p.name+" speed="+incomingSpeed+"->"+state.speed+" damage="+original+"->"+state.damage+" source="+source.GetInstanceID());
		}
		/// <summary>
		/// Leads the target by its velocity times the travel time, capped at 0.25 s and then
		/// clamped to 2.5 units. At 8 units/s sideways and 40 units away at speed 80, the time is
		/// 0.5, capped to 0.25, so the aim shifts 2 units.
		/// </summary>
		void Aim(){if(!attacker)return; var target=attacker.mainHurtBox?attacker.mainHurtBox.transform.position:attacker.corePosition; var vel=attacker.characterMotor?attacker.characterMotor.velocity:(attacker.GetComponent<Rigidbody>()?attacker.GetComponent<Rigidbody>().velocity:Vector3.zero); target+=Vector3.ClampMagnitude(vel*Mathf.Min(.25f,Vector3.Distance(transform.position,target)/speed),2.5f); direction=(target-transform.position).normalized; transform.rotation=Util.QuaternionSafeLookRotation(direction);}
		void FixedUpdate() {
			// Only the server moves and resolves the shot; clients see it through normal
			// networking.
			if(!NetworkServer.active||resolved)return;
			if(!owner||!attacker||!attacker.healthComponent.alive||Time.time>=until){Finish();return;}
			// Checks for an enemy already touching the current position before sweeping forward,
			// so a target right at the shot is not skipped.
			foreach(var hit in Physics.OverlapSphere(transform.position,.28f,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){
				var hurtBox=hit.GetComponent<HurtBox>(); if(hurtBox&&Combat.Enemy(owner,hurtBox.healthComponent)){
					Combat.Damage(owner,hurtBox.healthComponent,damage,proc,transform.position,"physical-return",true);
					Feedback.Emit(2,transform.position,owner.corePosition,.5f);
					Diagnostics03.Write("BRASS_RETURN overlapHit="+hurtBox.healthComponent.name+" damage="+damage);
					Finish();return;
				}
			}
			// With a 0.02 s fixed step at speed 80, each tick sweeps 1.6 units ahead.
			Aim(); float step=speed*Time.fixedDeltaTime;
			// Hits are sorted nearest first, so a wall in front of an enemy stops the shot before
			// the enemy is reached.
			foreach(RaycastHit hit in Physics.SphereCastAll(transform.position,.28f,direction,step,LayerIndex.world.mask|LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide).OrderBy(x=>x.distance)){
				var hurtBox=hit.collider.GetComponent<HurtBox>(); if(hurtBox){if(!Combat.Enemy(owner,hurtBox.healthComponent))continue;
					Combat.Damage(owner,hurtBox.healthComponent,damage,proc,hit.point,"physical-return",true);
					Feedback.Emit(2,hit.point,transform.position,.5f);
					Diagnostics03.Write("BRASS_RETURN hit="+hurtBox.healthComponent.name+" damage="+damage+" proc="+proc);
					Finish();return;
				}
				if(hit.collider.gameObject.layer==LayerIndex.world.intVal){Diagnostics03.Write("BRASS_RETURN blocked-world object="+hit.collider.name+" point="+hit.point+" source="+transform.position+" aim="+direction);Finish();return;}
			}
			var next=transform.position+direction*step; if(rb)rb.position=next; transform.position=next;
		}
		/// <summary>
		/// The guard stops a second destroy call while the object is still pending removal.
		/// </summary>
		void Finish(){ if(resolved)return; resolved=true; NetworkServer.Destroy(gameObject); }
	}
	/// <summary>
	/// Marker added to a wave once it has been countered, so a repeat call returns true without
	/// countering again.
	/// </summary>
	public class HandledWave053:MonoBehaviour{}
	public static class Counter053 {
		public static bool GuardWave(ProjectileController p,NejiBody n,CharacterBody attacker,Vector3 crossing){
			// The check needs both a beetle guard attacker and a projectile whose name starts with
			// "Sunder".
			if(attacker.bodyIndex!=BodyCatalog.FindBodyIndex("BeetleGuardBody")||!p.name.StartsWith("Sunder",StringComparison.Ordinal))return false;
			if(p.gameObject.GetComponent<HandledWave053>())return true;
			p.gameObject.AddComponent<HandledWave053>();
			// The wave's damage goes to Counter at 0.10 proc coefficient, then is zeroed so the
			// wave itself cannot deal it.
			var damageInfo=p.GetComponent<ProjectileDamage>(); if(damageInfo){n.Counter(new DamageInfo{attacker=attacker.gameObject,inflictor=p.gameObject,damage=damageInfo.damage,position=crossing,procCoefficient=.10f}); damageInfo.damage=0;}
			// Overlap attacks and colliders are disabled so the wave hits nothing in the moment
			// before it is destroyed.
			foreach(var overlap in p.GetComponents<ProjectileOverlapAttack>())overlap.enabled=false;
			foreach(var collider in p.GetComponents<Collider>())collider.enabled=false;
			Feedback.Emit(2,crossing,attacker.corePosition,.8f);
			Diagnostics03.Write("GUARD_WAVE intercepted instance="+p.GetInstanceID());
			NetworkServer.Destroy(p.gameObject);return true;
		}
	}
}
