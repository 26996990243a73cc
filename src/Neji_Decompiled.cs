/*
 * On a fighter's death, clones the visible model into a cosmetic physics ragdoll, caps how many
 * stay alive, freezes each once it settles and removes it after twelve seconds. CounterRules
 * raises counter damage against wisps, and against golems while Combat.InGolemLaser is set, to at
 * least an armor-adjusted floor. FinalChakra measures how far a body reaches along a direction and
 * can build a short-lived cone of rings, wake meshes and particles that drifts and fades.
 * Refinement04 hooks CharacterMotor.PreMove so that, while a BarrageSuspend04 is active, all
 * motion is cleared after the normal pre-move. BarrageSuspend04 grants anti-gravity, keeps a
 * pausable technique clock and relays pause changes through the server or the owning client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KinematicCharacterController;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace YoungNeji;

public class RagdollRC : MonoBehaviour
{
	/// <summary>
	/// Ragdolls in spawn order. Spawn trims this to six by destroying the oldest first. Entries can
	/// already be destroyed, which is why LiveCount counts only objects Unity still treats as
	/// alive.
	/// </summary>
	private static readonly Queue<RagdollRC> live = new Queue<RagdollRC>();

	/// <summary>
	/// Rigidbodies on the fifteen named bones. ApplyImpulse and FixedUpdate act on these.
	/// </summary>
	public Rigidbody[] pieces;

	/// <summary>
	/// Set by the first impulse large enough to count, so later calls add nothing.
	/// </summary>
	public bool impulseApplied;

	/// <summary>
	/// Time.time after which Update destroys the ragdoll. It is set twelve seconds after birth,
	/// whether or not the ragdoll has frozen.
	/// </summary>
	private float expires;

	private float born;

	/// <summary>
	/// Seconds in a row that every piece stayed under the settle thresholds. Any movement resets it
	/// to zero.
	/// </summary>
	private float still;

	private bool frozen;

	public static int Created;

	public static int Failed;

	public static int LiveCount => live.Count((RagdollRC x) => (bool)x);

	/// <summary>
	/// Returns false with no side effects when body or visual is missing, the body has no NejiBody,
	/// or a corpse already exists. The voice, effect and weapon steps run before the try, so they
	/// stay applied even when building fails. In that case the clone is destroyed, Failed is
	/// counted and false is returned.
	/// </summary>
	public static bool Spawn(CharacterBody body, Visual visual)
	{
		if (!body || !visual)
		{
			return false;
		}
		NejiBody nejiBody = body.GetComponent<NejiBody>();
		if (!nejiBody || (bool)nejiBody.corpse)
		{
			return false;
		}
		// Cleanup runs only when the death sequence has not already begun.
		if (!nejiBody.deathStarted)
		{
			DeathReliability.Cleanup(body);
		}
		NejiVoice voice = body.GetComponent<NejiVoice>();
		if ((bool)voice)
		{
			voice.enabled = false;
		}
		OwnedFx fx = body.GetComponent<OwnedFx>();
		if ((bool)fx)
		{
			fx.Clear();
		}
		EntityStateMachine[] stateMachines = body.GetComponents<EntityStateMachine>();
		foreach (EntityStateMachine machine in stateMachines)
		{
			// Only the state machine named "Weapon" is returned to its main state.
			if (machine.customName == "Weapon")
			{
				machine.SetNextStateToMain();
			}
		}
		NejiRemoteMotion remoteMotion = NejiRemoteMotion.For(body);
		// Every piece starts with the body's remote velocity, capped at 9. For example, a body
		// moving at speed 15 hands each piece speed 9 in the same direction. Without a
		// NejiRemoteMotion the pieces start at rest.
		Vector3 startVelocity = (remoteMotion ? Vector3.ClampMagnitude(remoteMotion.Velocity, 9f) : Vector3.zero);
		GameObject copy = null;
		try
		{
			if ((bool)visual.player)
			{
				// The current animation pose is sampled first, so the clone copies the pose on
				// screen.
				visual.player.Sample();
			}
			copy = UnityEngine.Object.Instantiate(visual.gameObject, visual.transform.position, visual.transform.rotation);
			// The clone stays inactive while it is stripped and rigged, so nothing on it runs on a
			// half-built object.
			copy.SetActive(false);
			copy.name = "Young Neji cosmetic ragdoll";
			// The clone has no parent, so copying lossyScale as its local scale keeps its world
			// size.
			copy.transform.localScale = visual.transform.lossyScale;
			Visual copyVisual = copy.GetComponent<Visual>();
			Dictionary<string, Transform> bonesByName = new Dictionary<string, Transform>();
			foreach (Transform bone in copyVisual.bones)
			{
				// When two bones share a name, the first one listed wins.
				if ((bool)bone && !bonesByName.ContainsKey(bone.name))
				{
					bonesByName[bone.name] = bone;
				}
			}
			string[] boneNames = new string[15]
			{
				"pelvis", "chest", "head", "upper_arm.L", "forearm.L", "hand.L", "upper_arm.R", "forearm.R", "hand.R", "thigh.L",
				"shin.L", "foot.L", "thigh.R", "shin.R", "foot.R"
			};
			// Any missing name throws, which reaches the catch and rejects the ragdoll.
			string[] missing = boneNames.Where((string x) => !bonesByName.ContainsKey(x)).ToArray();
			if (missing.Length != 0)
			{
				throw new Exception("missing bones " + string.Join(",", missing));
			}
			HashSet<Transform> bones = new HashSet<Transform>(copyVisual.bones.Where((Transform t) => (bool)t));
			Animation[] animations = copy.GetComponentsInChildren<Animation>(true);
			foreach (Animation animation in animations)
			{
				animation.Stop();
				UnityEngine.Object.Destroy(animation);
			}
			// DestroyImmediate is used because Destroy waits until the end of the frame. The copy
			// is activated later in this same frame, so deferred behaviours would still wake up.
			MonoBehaviour[] behaviours = copy.GetComponentsInChildren<MonoBehaviour>(true);
			foreach (MonoBehaviour behaviour in behaviours)
			{
				if (!(behaviour is RagdollRC))
				{
					UnityEngine.Object.DestroyImmediate(behaviour);
				}
			}
			// The model's own colliders are turned off. The later filter on enabled colliders then
			// picks up only the new bone colliders.
			Collider[] colliders = copy.GetComponentsInChildren<Collider>(true);
			foreach (Collider collider in colliders)
			{
				collider.enabled = false;
			}
			// Kept nodes are all bones plus the ancestors of every "Neji_" skinned mesh, except
			// chakra overlay renderers.
			HashSet<Transform> keep = new HashSet<Transform>(bones);
			List<Renderer> meshRenderers = new List<Renderer>();
			SkinnedMeshRenderer[] skinnedRenderers = copy.GetComponentsInChildren<SkinnedMeshRenderer>(true);
			foreach (SkinnedMeshRenderer skinnedMeshRenderer in skinnedRenderers)
			{
				if ((bool)skinnedMeshRenderer.sharedMesh && skinnedMeshRenderer.sharedMesh.name.StartsWith("Neji_") && !skinnedMeshRenderer.name.StartsWith("Chakra overlay"))
				{
					meshRenderers.Add(skinnedMeshRenderer);
					Transform node = skinnedMeshRenderer.transform;
					while ((bool)node && node != copy.transform)
					{
						keep.Add(node);
						node = node.parent;
					}
				}
			}
			// The list is snapshotted because the loop deletes from the hierarchy. A node is
			// removed only when its parent is the root or a kept node, so each pruned subtree goes
			// once from its top. Descendants already destroyed fail the (bool)child test.
			Transform[] children = copy.GetComponentsInChildren<Transform>(true).ToArray();
			foreach (Transform child in children)
			{
				if ((bool)child && !(child == copy.transform) && !keep.Contains(child) && (child.parent == copy.transform || keep.Contains(child.parent)))
				{
					UnityEngine.Object.DestroyImmediate(child.gameObject);
				}
			}
			foreach (Renderer meshRenderer in meshRenderers)
			{
				if ((bool)meshRenderer)
				{
					meshRenderer.enabled = true;
					meshRenderer.forceRenderingOff = false;
				}
			}
			Dictionary<string, Rigidbody> bodies = new Dictionary<string, Rigidbody>();
			foreach (string boneName in boneNames)
			{
				Transform bone = bonesByName[boneName];
				bone.gameObject.layer = LayerIndex.debris.intVal;
				Rigidbody rigidbody = bone.gameObject.AddComponent<Rigidbody>();
				// Mass is 10 for pelvis and chest, 4 for the head and 2 for limb parts.
				rigidbody.mass = ((boneName == "pelvis" || boneName == "chest") ? 10 : ((boneName == "head") ? 4 : 2));
				rigidbody.drag = 0.15f;
				rigidbody.angularDrag = 1f;
				rigidbody.maxAngularVelocity = 9f;
				rigidbody.maxDepenetrationVelocity = 3f;
				rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
				rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
				rigidbody.solverIterations = 12;
				rigidbody.solverVelocityIterations = 4;
				rigidbody.sleepThreshold = 0.08f;
				bodies[boneName] = rigidbody;
				// Each segment points to the next bone down the chain: upper_arm.L to forearm.L,
				// forearm to hand, thigh to shin, shin to foot, pelvis to chest, chest to neck.
				// Hands, feet and head get null. "neck" is not one of the fifteen bones, so the
				// chest gets a capsule only if the visual's bone list contains a neck.
				string childName = (boneName.StartsWith("upper_arm") ? boneName.Replace("upper_arm", "forearm") : (boneName.StartsWith("forearm") ? boneName.Replace("forearm", "hand") : (boneName.StartsWith("thigh") ? boneName.Replace("thigh", "shin") : (boneName.StartsWith("shin") ? boneName.Replace("shin", "foot") : ((boneName == "pelvis") ? "chest" : (boneName == "chest") ? "neck" : null)))));
				// World sizes are divided by the bone's x scale to get local sizes. For example, a
				// world radius of 0.06 under a bone scaled 0.01 becomes 6 locally. The 0.0001
				// floor prevents division by zero.
				float scale = Mathf.Max(0.0001f, bone.lossyScale.x);
				GameObject colliderObject = new GameObject("Cosmetic terrain collider");
				colliderObject.layer = LayerIndex.debris.intVal;
				colliderObject.transform.SetParent(bone, false);
				float radius = ((boneName == "head") ? 0.13f : ((boneName == "chest") ? 0.15f : ((boneName == "pelvis") ? 0.13f : ((!boneName.StartsWith("thigh")) ? 0.06f : 0.085f)))) / scale;
				if (childName != null && bonesByName.ContainsKey(childName))
				{
					// The capsule is centred halfway to the child and turned to point at it. Its
					// height is 94% of that span, but never less than its diameter. For example, a
					// span of 0.4 with radius 0.06 gives height 0.376.
					Vector3 toChild = bone.InverseTransformPoint(bonesByName[childName].position);
					colliderObject.transform.localPosition = toChild * 0.5f;
					colliderObject.transform.localRotation = Quaternion.FromToRotation(Vector3.up, toChild.normalized);
					CapsuleCollider capsule = colliderObject.AddComponent<CapsuleCollider>();
					capsule.direction = 1;
					capsule.radius = radius;
					capsule.height = Mathf.Max(radius * 2f, toChild.magnitude * 0.94f);
				}
				else
				{
					// Hands, feet, the head and a chest without a neck get a sphere at the bone's
					// origin instead.
					colliderObject.AddComponent<SphereCollider>().radius = radius;
				}
			}
			// Each body is jointed to its nearest ancestor that has a Rigidbody, falling back to
			// the pelvis. The pelvis is the root body and gets no joint.
			foreach (KeyValuePair<string, Rigidbody> pair in bodies)
			{
				if (pair.Key == "pelvis")
				{
					continue;
				}
				Transform ancestor = pair.Value.transform.parent;
				while ((bool)ancestor && !bodies.Values.Any((Rigidbody rb) => rb.transform == ancestor))
				{
					ancestor = ancestor.parent;
				}
				if (!ancestor)
				{
					ancestor = bonesByName["pelvis"];
				}
				CharacterJoint joint = pair.Value.gameObject.AddComponent<CharacterJoint>();
				joint.connectedBody = ancestor.GetComponent<Rigidbody>();
				joint.anchor = Vector3.zero;
				joint.autoConfigureConnectedAnchor = true;
				joint.enableCollision = false;
				joint.enablePreprocessing = false;
				// Projection pulls a body back when it drifts more than 0.03 or 8 degrees from its
				// joint.
				joint.enableProjection = true;
				joint.projectionDistance = 0.03f;
				joint.projectionAngle = 8f;
				joint.axis = Vector3.right;
				joint.swingAxis = Vector3.forward;
				joint.lowTwistLimit = new SoftJointLimit
				{
					limit = -30f
				};
				joint.highTwistLimit = new SoftJointLimit
				{
					limit = 30f
				};
				// Shins swing 70 degrees on one axis but only 8 on the other, which acts like a
				// knee hinge. Other joints allow 45 and 30, and every joint allows a twist of ±30.
				joint.swing1Limit = new SoftJointLimit
				{
					limit = ((!pair.Key.StartsWith("shin")) ? 45 : 70)
				};
				joint.swing2Limit = new SoftJointLimit
				{
					limit = (pair.Key.StartsWith("shin") ? 8 : 30)
				};
			}
			Collider[] ragdollColliders = copy.GetComponentsInChildren<Collider>(true).Where((Collider c) => c.enabled).ToArray();
			// All ragdoll collider pairs ignore each other, not just joined pairs;
			// enableCollision=false covers only joined pairs. This check is quadratic in the
			// collider count.
			foreach (Collider first in ragdollColliders)
			{
				foreach (Collider second in ragdollColliders)
				{
					if (first != second)
					{
						Physics.IgnoreCollision(first, second, true);
					}
				}
			}
			// Colliders of every character that exists now, including the dead body itself, are
			// ignored. Characters spawned later are not.
			foreach (CharacterBody other in CharacterBody.readOnlyInstancesList)
			{
				if (!other)
				{
					continue;
				}
				Collider[] otherColliders = other.GetComponentsInChildren<Collider>();
				foreach (Collider otherCollider in otherColliders)
				{
					foreach (Collider ragdollCollider in ragdollColliders)
					{
						Physics.IgnoreCollision(ragdollCollider, otherCollider, true);
					}
				}
			}
			RagdollRC ragdollRC = copy.AddComponent<RagdollRC>();
			ragdollRC.pieces = bodies.Values.ToArray();
			ragdollRC.born = Time.time;
			ragdollRC.expires = Time.time + 12f;
			// Velocity is set only after activation, once the rigidbodies are live.
			copy.SetActive(true);
			foreach (Rigidbody piece in ragdollRC.pieces)
			{
				piece.velocity = startVelocity;
			}
			// Recording the corpse makes any later Spawn for this body return false.
			nejiBody.corpse = ragdollRC;
			if ((bool)visual.player)
			{
				visual.player.Stop();
				visual.player.enabled = false;
			}
			visual.enabled = false;
			// The original visual is hidden only after a successful build. On failure it stays
			// shown.
			visual.gameObject.SetActive(false);
			ragdollRC.ApplyImpulse(nejiBody.deathImpulse);
			live.Enqueue(ragdollRC);
			while (live.Count > 6)
			{
				RagdollRC oldest = live.Dequeue();
				if ((bool)oldest)
				{
					UnityEngine.Object.Destroy(oldest.gameObject);
				}
			}
			Created++;
			Diagnostics03.Write("RAGDOLL created bodies=" + ragdollRC.pieces.Length + " impulse=" + nejiBody.deathImpulse.ToString() + " live=" + LiveCount + " total=" + Created + " barrage=" + nejiBody.barrage + " rotation=" + nejiBody.rotating);
			Plugin.instance.Log.LogInfo("NEJI_RAGDOLL created total=" + Created + " live=" + LiveCount + " body=" + body.netId.ToString() + " at=" + visual.transform.position.ToString("F2"));
			return true;
		}
		catch (Exception ex)
		{
			Failed++;
			if ((bool)copy)
			{
				UnityEngine.Object.DestroyImmediate(copy);
			}
			Plugin.instance.Log.LogWarning("NEJI_RAGDOLL failed (" + Failed + "), original plays its death clip instead: " + ex.Message);
			return false;
		}
	}

	/// <summary>
	/// The impulse is divided by 60 and applied as a velocity change capped at 12. For example,
	/// (600,0,0) adds (10,0,0), and (1200,0,0) is capped to 12. Impulses with squared length under
	/// 0.01 are ignored without setting impulseApplied, so a later, larger one still applies.
	/// Kinematic (frozen) pieces are skipped.
	/// </summary>
	public void ApplyImpulse(Vector3 impulse)
	{
		if (impulseApplied || impulse.sqrMagnitude < 0.01f || pieces == null)
		{
			return;
		}
		impulseApplied = true;
		Vector3 velocity = Vector3.ClampMagnitude(impulse / 60f, 12f);
		foreach (Rigidbody piece in pieces)
		{
			if ((bool)piece && !piece.isKinematic)
			{
				piece.AddForce(velocity, ForceMode.VelocityChange);
			}
		}
		Diagnostics03.Write("RAGDOLL velocityImpulse=" + velocity.ToString() + " speed=" + velocity.magnitude);
	}

	/// <summary>
	/// For the first 1.5 seconds nothing is checked. After that, the ragdoll counts as settled when
	/// every piece is under speed 0.2 and angular speed 0.5. It freezes after 0.4 seconds of being
	/// settled, or at age 6 regardless.
	/// </summary>
	private void FixedUpdate()
	{
		if (frozen || pieces == null)
		{
			return;
		}
		float age = Time.time - born;
		if (!(age < 1.5f))
		{
			bool settled = true;
			foreach (Rigidbody piece in pieces)
			{
				if ((bool)piece && (piece.velocity.sqrMagnitude > 0.04f || piece.angularVelocity.sqrMagnitude > 0.25f))
				{
					settled = false;
					break;
				}
			}
			still = (settled ? (still + Time.fixedDeltaTime) : 0f);
			if (still > 0.4f || age > 6f)
			{
				frozen = true;
				foreach (Rigidbody piece in pieces)
				{
					if ((bool)piece)
					{
						piece.velocity = Vector3.zero;
						piece.angularVelocity = Vector3.zero;
						piece.isKinematic = true;
					}
				}
			}
		}
	}

	private void Update()
	{
		if (Time.time > expires)
		{
			Destroy(base.gameObject);
		}
	}
}
public static class Diagnostics03
{
	/// <summary>
	/// Off by default, so Write discards all text until this is set.
	/// </summary>
	public static bool enabled = false;

	public static void Write(string text)
	{
		if (enabled)
		{
			Plugin.instance.Log.LogInfo("NEJI03 " + text);
		}
	}
}
public static class CounterRules
{
	/// <summary>
	/// True when the body's index matches the wisp or the golem body. Both indexes are looked up on
	/// every call.
	/// </summary>
	public static bool Special(CharacterBody b)
	{
		if (!(b.bodyIndex == BodyCatalog.FindBodyIndex("WispBody")))
		{
			return b.bodyIndex == BodyCatalog.FindBodyIndex("GolemBody");
		}
		return true;
	}

	/// <summary>
	/// A crit doubles the incoming damage. The result is the larger of that damage and the floor
	/// divided by the attacker's armor factor. For example, a wisp with full health 100 and armor
	/// 0, hit for 20, takes 100.01. With armor 20 the factor is 0.833, so it takes 120.01. With no
	/// floor, the incoming damage is returned unchanged.
	/// </summary>
	public static float Amount(CharacterBody attacker, DamageInfo incoming)
	{
		float incomingDamage = incoming.damage * (incoming.crit ? 2 : 1);
		float floor = 0f;
		if (attacker.bodyIndex == BodyCatalog.FindBodyIndex("WispBody"))
		{
			floor = attacker.healthComponent.fullHealth;
		}
		else if (attacker.bodyIndex == BodyCatalog.FindBodyIndex("GolemBody") && Combat.InGolemLaser)
		{
			CharacterBody wisp = BodyCatalog.FindBodyPrefab("WispBody").GetComponent<CharacterBody>();
			// This is a wisp's health at the golem's level: base plus per-level growth times
			// (level − 1). The floor is the larger of this and half the golem's full health.
			float wispHealth = wisp.baseMaxHealth + wisp.levelMaxHealth * Mathf.Max(0f, attacker.level - 1f);
			floor = Mathf.Max(attacker.healthComponent.fullHealth * 0.5f, wispHealth);
		}
		float armor = attacker.armor;
		// Positive armor gives 100/(100+a). Negative armor gives 2−100/(100−a), so armor −50 gives
		// 1.333, which lowers the floor.
		float armorFactor = ((armor >= 0f) ? (100f / (100f + armor)) : (2f - 100f / (100f - armor)));
		float raw = Mathf.Max(incomingDamage, (floor > 0f) ? ((floor + 0.01f) / armorFactor) : 0f);
		Diagnostics03.Write("COUNTER attacker=" + attacker.name + " level=" + attacker.level + " health=" + attacker.healthComponent.health + " full=" + attacker.healthComponent.fullHealth + " armor=" + armor + " floor=" + floor + " raw=" + raw);
		return raw;
	}
}
public class FinalChakra : MonoBehaviour
{
	private static int live;

	private static Mesh sourceWake;

	private LineRenderer[] arcs;

	private ParticleSystem particles;

	private float born;

	private Vector3 direction;

	private Material mat;

	/// <summary>
	/// Starts from body.radius. For each hurtbox collider, it projects the box centre, relative to
	/// corePosition, onto the direction and adds the box's half-extents projected onto the absolute
	/// direction, which gives the farthest corner. It keeps the largest result and adds 0.12. For
	/// example, a centre 0.5 ahead with extents (0.3,1,0.3) along +z reaches 0.8, giving 0.92.
	/// </summary>
	public static float TargetExtent(CharacterBody body, Vector3 direction)
	{
		float extent = body.radius;
		HurtBox[] hurtBoxes = body.GetComponentsInChildren<HurtBox>();
		foreach (HurtBox hurtBox in hurtBoxes)
		{
			Collider collider = hurtBox.GetComponent<Collider>();
			if ((bool)collider)
			{
				Bounds bounds = collider.bounds;
				float reach = Vector3.Dot(bounds.center - body.corePosition, direction) + Vector3.Dot(bounds.extents, new Vector3(Mathf.Abs(direction.x), Mathf.Abs(direction.y), Mathf.Abs(direction.z)));
				extent = Mathf.Max(extent, reach);
			}
		}
		return extent + 0.12f;
	}

	/// <summary>
	/// Only forwards to FinalBlast01.Emit.
	/// </summary>
	public static void Emit(Vector3 exit, Vector3 source, float scale)
	{
		FinalBlast01.Emit(exit, source, scale);
	}

	/// <summary>
	/// At most four bursts exist at once; OnDestroy decrements the static counter. Eight looped
	/// 32-point rings step 0.58 further along forward and widen as they go, with scale clamped to
	/// 0.8–2. For example, ring 3 at scale 1 has radius 1.13 at depth 1.74.
	/// </summary>
	private static void LegacyEmit(Vector3 exit, Vector3 source, float scale)
	{
		if (live >= 4)
		{
			return;
		}
		GameObject root = new GameObject("Neji directional final palm - cosmetic");
		root.transform.position = exit;
		FinalChakra finalChakra = root.AddComponent<FinalChakra>();
		finalChakra.direction = (exit - source).normalized;
		root.transform.rotation = Util.QuaternionSafeLookRotation(finalChakra.direction);
		finalChakra.born = Time.time;
		// Each burst gets its own copy of the material, so fading one burst leaves the others
		// unchanged. OnDestroy frees it.
		finalChakra.mat = new Material(Feedback.glow);
		finalChakra.arcs = new LineRenderer[8];
		live++;
		for (int i = 0; i < 8; i++)
		{
			GameObject arcObject = new GameObject("Chakra wake");
			arcObject.transform.SetParent(root.transform, false);
			LineRenderer lineRenderer = arcObject.AddComponent<LineRenderer>();
			lineRenderer.useWorldSpace = false;
			lineRenderer.loop = true;
			lineRenderer.positionCount = 32;
			lineRenderer.sharedMaterial = finalChakra.mat;
			lineRenderer.widthMultiplier = ((i == 0) ? 0.3f : 0.13f);
			finalChakra.arcs[i] = lineRenderer;
			for (int j = 0; j < 32; j++)
			{
				float angle = j * Mathf.PI * 2f / 32f;
				float ringRadius = (0.65f + i * 0.16f) * Mathf.Clamp(scale, 0.8f, 2f);
				lineRenderer.SetPosition(j, new Vector3(Mathf.Cos(angle) * ringRadius, Mathf.Sin(angle) * ringRadius, i * 0.58f));
			}
		}
		for (int k = 0; k < 3; k++)
		{
			GameObject wakeObject = new GameObject("Layered source pressure wake");
			wakeObject.transform.SetParent(root.transform, false);
			MeshFilter meshFilter = wakeObject.AddComponent<MeshFilter>();
			// The wake mesh is loaded once and cached in the static field.
			meshFilter.sharedMesh = sourceWake ? sourceWake : (sourceWake = Feedback.LoadMesh("FinalWake.json"));
			wakeObject.AddComponent<MeshRenderer>().sharedMaterial = finalChakra.mat;
			// The three wake layers narrow (2.1, 1.7, 1.3), lengthen (5.5, 6.1, 6.7) and turn 0,
			// 53 and 106 degrees about forward.
			wakeObject.transform.localScale = new Vector3(2.1f - k * 0.4f, 2.1f - k * 0.4f, 5.5f + k * 0.6f);
			wakeObject.transform.localRotation = Quaternion.Euler(0f, 0f, k * 53);
		}
		root.AddComponent<FinalStreaksRC02>().material = finalChakra.mat;
		// The particle system is stopped and cleared, and its emission is disabled, so only the
		// single burst of 112 from Emit appears.
		finalChakra.particles = root.AddComponent<ParticleSystem>();
		finalChakra.particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
		ParticleSystem.MainModule main = finalChakra.particles.main;
		main.loop = false;
		main.playOnAwake = false;
		main.duration = 0.5f;
		main.startLifetime = 0.35f;
		main.startSpeed = 18f;
		main.startSize = 0.18f;
		main.maxParticles = 128;
		main.startColor = new Color(0.6f, 0.9f, 1f, 0.8f);
		ParticleSystem.ShapeModule shape = finalChakra.particles.shape;
		shape.shapeType = ParticleSystemShapeType.Cone;
		shape.angle = 22f;
		shape.radius = 0.6f;
		finalChakra.particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = finalChakra.mat;
		ParticleSystem.EmissionModule emission = finalChakra.particles.emission;
		emission.enabled = false;
		finalChakra.particles.Emit(112);
	}

	/// <summary>
	/// Over 0.6 seconds, alpha falls from 0.75 to 0, scale grows from 1 toward 1.78, and the burst
	/// drifts 5 units per second. At age 0.3, alpha is 0.375 and scale is 1.39.
	/// </summary>
	private void Update()
	{
		float age = Time.time - born;
		if (age > 0.6f)
		{
			Destroy(base.gameObject);
			return;
		}
		float fade = 1f - age / 0.6f;
		mat.SetColor("_TintColor", new Color(0.45f, 0.85f, 1f, fade * 0.75f));
		base.transform.localScale = Vector3.one * (1f + age * 1.3f);
		base.transform.position += direction * (5f * Time.deltaTime);
	}

	private void OnDestroy()
	{
		live--;
		if ((bool)mat)
		{
			UnityEngine.Object.Destroy(mat);
		}
	}
}
public static class Refinement04
{
	public static void Init()
	{
		// The original PreMove runs first, so any motion it sets is cleared before the fighter
		// moves.
		On.RoR2.CharacterMotor.PreMove += delegate(On.RoR2.CharacterMotor.orig_PreMove orig, CharacterMotor m, float dt)
		{
			orig(m, dt);
			BarrageSuspend04 suspend = m.GetComponent<BarrageSuspend04>();
			if ((bool)suspend && suspend.active)
			{
				BarrageSuspend04.Zero(m);
			}
		};
	}
}
public class BarrageSuspend04 : MonoBehaviour
{
	public bool active;

	public bool timelinePaused;

	/// <summary>
	/// Fixed-time moment the current pause began.
	/// </summary>
	private float pausedAt;

	/// <summary>
	/// Total fixed time spent in pauses that have already ended.
	/// </summary>
	private float pausedTotal;

	private CharacterMotor motor;

	private Visual visual;

	/// <summary>
	/// Returns age minus all held time, including the pause in progress. For example, age 2.0 with
	/// 0.5 already held and a pause begun 0.3 ago gives 1.2. The age must be measured on the
	/// fixed-time clock.
	/// </summary>
	public float TechniqueTime(float age)
	{
		return age - pausedTotal - (timelinePaused ? (Time.fixedTime - pausedAt) : 0f);
	}

	/// <summary>
	/// Changes the pause locally first. The server then broadcasts it as code −4, while the owning
	/// client sends a request instead. Other peers only change their local state.
	/// </summary>
	public void PauseTimeline(bool pause)
	{
		if (pause != timelinePaused)
		{
			SetPause(pause);
			if (NetworkServer.active)
			{
				Feedback.Owned(base.GetComponent<CharacterBody>(), -4, pause ? 1 : 0);
			}
			else if (Util.HasEffectiveAuthority(base.gameObject))
			{
				OwnerRequest07.Send(base.GetComponent<CharacterBody>(), OwnerRequest07.Pause, Vector3.zero, Vector3.zero, pause ? 1 : 0, null);
			}
		}
	}

	/// <summary>
	/// Local only. Ignored when inactive or already in the requested state. Resuming adds the
	/// paused span to pausedTotal and unpauses the voice counts.
	/// </summary>
	public void SetPause(bool pause)
	{
		if (!active || pause == timelinePaused)
		{
			return;
		}
		if (pause)
		{
			pausedAt = Time.fixedTime;
		}
		else
		{
			pausedTotal += Time.fixedTime - pausedAt;
		}
		timelinePaused = pause;
		NejiVoice voice = base.GetComponent<NejiVoice>();
		if ((bool)voice)
		{
			voice.PauseCounts(pause);
		}
		Diagnostics03.Write("PALMS timelinePaused=" + pause + " held=" + pausedTotal);
	}

	/// <summary>
	/// Repeat calls are ignored while active, so the anti-gravity count rises only once. End lowers
	/// it again.
	/// </summary>
	public void Begin(Visual v)
	{
		if (!active)
		{
			motor = base.GetComponent<CharacterMotor>();
			visual = v;
			active = true;
			timelinePaused = false;
			pausedTotal = 0f;
			// The gravity parameters are read, changed and written back as a whole, not edited in
			// place.
			CharacterGravityParameters gravityParameters = motor.gravityParameters;
			gravityParameters.channeledAntiGravityGranterCount++;
			motor.gravityParameters = gravityParameters;
			Zero(motor);
			if ((bool)visual)
			{
				visual.skillOverride = true;
			}
		}
	}

	/// <summary>
	/// Clears the motor's velocity, last velocity and root motion, plus the kinematic motor's base
	/// velocity, so no layer carries motion into the next step.
	/// </summary>
	public static void Zero(CharacterMotor m)
	{
		if (!m)
		{
			return;
		}
		m.velocity = (m.lastVelocity = (m.rootMotion = Vector3.zero));
		if ((bool)((BaseCharacterController)m).Motor)
		{
			((BaseCharacterController)m).Motor.BaseVelocity = Vector3.zero;
		}
	}

	public void End()
	{
		if (!active)
		{
			return;
		}
		// Unpausing must happen before active is cleared, because SetPause does nothing once
		// inactive. This also folds the held time into the total and resumes the voice counts.
		SetPause(pause: false);
		active = false;
		if ((bool)motor)
		{
			CharacterGravityParameters gravityParameters = motor.gravityParameters;
			// The count is floored at zero.
			gravityParameters.channeledAntiGravityGranterCount = Mathf.Max(0, gravityParameters.channeledAntiGravityGranterCount - 1);
			motor.gravityParameters = gravityParameters;
			Zero(motor);
		}
		if ((bool)visual)
		{
			visual.skillOverride = false;
		}
	}

	private void LateUpdate()
	{
		if (active)
		{
			CharacterBody body = base.GetComponent<CharacterBody>();
			// Ends the suspend when the body is missing, dead or no longer in its barrage.
			// Otherwise the skill override is reapplied every frame.
			if (!body || !body.healthComponent.alive || !body.GetComponent<NejiBody>().barrage)
			{
				End();
			}
			else if ((bool)visual)
			{
				visual.skillOverride = true;
			}
		}
	}

	private void OnDisable()
	{
		// Ending here keeps a disabled or destroyed component from leaving anti-gravity granted.
		End();
	}

	private void OnDestroy()
	{
		End();
	}
}
