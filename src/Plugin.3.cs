/*
 * Registers a playable Risk of Rain 2 survivor through BepInEx and R2API. On Awake it binds the
 * config, initialises the helper systems, and builds a body prefab cloned from Commando. It then
 * creates one skill definition and one skill family for each of the four slots, plus a display
 * prefab and a survivor definition, and hands all of these to the content manager through a
 * content pack provider. Tuning holds the config entries that Build reads into cooldowns and
 * description text. RagdollRC replaces the live model with a cosmetic physics copy on death, keeps
 * at most six such copies, and expires each one after 12 seconds.
 */
using BepInEx; using BepInEx.Configuration; using EntityStates; using MonoMod.Cil; using R2API; using Mono.Cecil.Cil;
using HG; using RoR2; using RoR2.ContentManagement; using RoR2.Skills; using RoR2.Projectile; using UnityEngine; using UnityEngine.Networking; using R2API.Utils;
using System; using System.IO; using System.Collections; using System.Linq; using System.Collections.Generic; using System.Globalization; using System.Reflection;
namespace YoungNeji {
 /// <summary>
 /// NetworkCompatibility makes every player in a lobby need this mod at the same version.
 /// </summary>
 [BepInPlugin(Id,"Young Neji Hyuga","0.5.3")] [BepInDependency("com.bepis.r2api.prefab")] [BepInDependency("com.bepis.r2api.language")] [BepInDependency("com.bepis.r2api.sound")] [BepInDependency("com.bepis.r2api.recalculatestats")] [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod,VersionStrictness.EveryoneNeedSameModVersion)]
 public class Plugin:BaseUnityPlugin { public const string Id="garvedex.YoungNeji"; public static Plugin instance; public static GameObject body,display; public static SurvivorDef survivor; static List<SkillDef> defs=new List<SkillDef>(); static List<SkillFamily> families=new List<SkillFamily>();
  /// <summary>
  /// Exposes the protected Logger so static helpers such as Diagnostics03 can log through the
  /// instance.
  /// </summary>
  public BepInEx.Logging.ManualLogSource Log=>Logger;
  /// <summary>
  /// Tuning.Init must come before Build, because Build reads config values into skill cooldowns and
  /// description strings. The provider is subscribed after Build so that the static lists and
  /// prefabs already exist when content loading asks for them.
  /// </summary>
  void Awake(){instance=this;Tuning.Init(Config);Feedback.Init();NejiAudio.Init();Combat.Init();Build();ContentManager.collectContentPackProviders+= add=>add(new Provider());Playtest.Init();}
  static void Build(){
   LanguageAPI.Add("NEJI_NAME","Young Neji Hyuga");LanguageAPI.Add("NEJI_DESC","A Gentle Fist prodigy. Build Chakra Points, counter ranged pressure with Rotation, control distance with Substitution, then commit to Eight Trigrams: 64 Palms.");LanguageAPI.Add("NEJI_SUBTITLE","Caged Bird, Unbound");
   // Cloning Commando's body inherits its motor, death behaviour, skill locator and model locator,
   // which the following lines then adjust instead of building from scratch.
   body=PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"),"GarvedexYoungNejiBody");
   var b=body.GetComponent<CharacterBody>();b.baseNameToken="NEJI_NAME";b.subtitleNameToken="NEJI_SUBTITLE";b.baseMoveSpeed=7f;b.sprintingSpeedMultiplier=1.45f;b.baseAcceleration=100f;b.baseJumpCount=2;b.baseJumpPower=18f;b.baseMaxHealth=110f;b.levelMaxHealth=33f;b.baseDamage=12f;b.bodyColor=new Color(.68f,.80f,.83f);b.portraitIcon=Icons.Texture("Portrait");body.GetComponent<CharacterMotor>().airControl=.8f;
   // The model's Animator is disabled and its item display rules are cleared, so the inherited
   // Commando animation and item placements do not act on the rebuilt model.
   body.AddComponent<NejiBody>();body.GetComponent<CharacterDeathBehavior>().deathState=new SerializableEntityStateType(typeof(NejiDeath));var model=body.GetComponent<ModelLocator>().modelTransform.gameObject;Visual.Build(model,1f);DefaultAppearance.Build(model);var cm=model.GetComponent<CharacterModel>();cm.itemDisplayRuleSet=null;var modelAnimator=model.GetComponent<Animator>();if(modelAnimator)modelAnimator.enabled=false;
   // Description strings are interpolated once at build time, so they reflect the config as read
   // at startup; for example a StackBonus of 0.05 prints "+5%". The skills, names and states
   // arrays are parallel and indexed by slot: primary, secondary, utility, special.
   var loc=body.GetComponent<SkillLocator>();loc.passiveSkill.enabled=true;loc.passiveSkill.icon=Icons.Load("Byakugan");loc.passiveSkill.skillNameToken="NEJI_BYAKUGAN";loc.passiveSkill.skillDescriptionToken="NEJI_BYAKUGAN_DESC";LanguageAPI.Add("NEJI_BYAKUGAN","Byakugan");LanguageAPI.Add("NEJI_BYAKUGAN_DESC",$"Sense enemies and interactables within {Tuning.Awareness.Value:0}m at level 1 (+2.5m per level). Primary hits build up to {Tuning.StackCap.Value} personal points for {Tuning.StackDuration.Value:0.#}s: +{Tuning.StackBonus.Value*100:0}% Rotation and 64 Palms damage per point. Rotation preserves points; 64 Palms consumes them.");var skills=new[]{loc.primary,loc.secondary,loc.utility,loc.special};var names=new[]{"Gentle Fist: Chakra Points","Eight Trigrams: Palm Rotation","Substitution Jutsu","Eight Trigrams: 64 Palms"};var states=new[]{typeof(GentleFist),typeof(Rotation),typeof(Substitution),typeof(SixtyFourPalms)};
   // Slot 3 uses PalmsSkillDef and the others use a plain SkillDef. The primary consumes no stock
   // and gets a 0 cooldown, while the other slots take their cooldown from Tuning and need a fresh
   // key press; every cooldown starts only when the skill state ends.
   for(int i=0;i<4;i++){var def=i==3?ScriptableObject.CreateInstance<PalmsSkillDef>():ScriptableObject.CreateInstance<SkillDef>();def.name="YoungNejiSkill"+i;def.skillName=def.name;def.skillNameToken="NEJI_SKILL_"+i;def.skillDescriptionToken=def.skillNameToken+"_DESC";def.icon=Icons.Load(new[]{"Primary","Rotation","Substitution","Palms"}[i]);def.activationState=new SerializableEntityStateType(states[i]);def.activationStateMachineName="Weapon";def.baseMaxStock=1;def.rechargeStock=1;def.requiredStock=1;def.stockToConsume=i==0?0:1;def.baseRechargeInterval=i==3?Tuning.PalmsCooldown.Value:i==2?Tuning.SubCooldown.Value:i==1?Tuning.RotationCooldown.Value:0f;def.beginSkillCooldownOnSkillEnd=true;def.isCombatSkill=true;def.mustKeyPress=i>0;
    // Substitution gets Death priority and Rotation gets PrioritySkill, so they can interrupt
    // states with lower priority. Substitution is the only skill that keeps sprinting on
    // activation.
    def.interruptPriority=i==2?InterruptPriority.Death:i==1?InterruptPriority.PrioritySkill:InterruptPriority.Skill;def.cancelSprintingOnActivation=i!=2;def.canceledFromSprinting=false;
    LanguageAPI.Add(def.skillNameToken,names[i]);var d=def.skillDescriptionToken;
    // Mathf.Max applies the 15m and 20m minimums only to the displayed heights. The pursuit range
    // is shown as TargetRadius plus 30, so the default 22.5 prints 52.5m.
    if(i==3)LanguageAPI.Add(d,$"Begin near a damageable enemy: {Tuning.PalmsInnerRadius.Value:0.#}m horizontally, {Mathf.Max(15,Tuning.PalmsHeight.Value):0.#}m above / {Mathf.Max(20,Tuning.PalmsLowerTolerance.Value):0.#}m below your activation height. Mark enemies entering the fixed {Tuning.PalmsRadius.Value:0.#}m-radius field; marked targets remain pursued up to {Tuning.PalmsRadius.Value+30:0.#}m horizontally, with 30m extra vertical allowance. Terrain blocks attacks. Consume personal points once on marking. Up to 64 x {Tuning.PalmsDamage.Value*100:0.#}% damage, invulnerable on the fixed voiced timeline. Final palm: 6m collateral burst for {Tuning.PalmsDamage.Value*100:0.#}% plus personal-point bonus, 0.1 proc; direct victim excluded. Tap to complete; fresh Jump/Sprint or Substitution cancels. Living early endings play a response line. Attack speed does not shorten the sequence.");
    else LanguageAPI.Add(d,i==2?$"Travel up to {Tuning.SubDistance.Value:0.#}m. Hold forward to follow full aim; other movement chooses direction. No input: escape backward. Grounded near-horizontal aim follows walkable slopes (15 degrees down to 8 degrees up); steeper aim keeps vertical travel. Stops at walls. Successful travel resets falling momentum.":i==1?$"Spin a protective chakra torrent: {Tuning.RotationDamage.Value*100:0}% every {Tuning.RotationInterval.Value:0.##}s within {Tuning.RotationRadius.Value:0.#}m. Counter supported hostile projectiles, bullets and beams; terrain and damage-over-time hazards are not universally blocked. Hold up to {Tuning.RotationDuration.Value:0.#}s. Your points add +{Tuning.StackBonus.Value*100:0}% each. Release or Substitute to end.":"Five mobile strikes: "+string.Join(" / ",Tuning.Primary.Select(x=>(x.Value*100).ToString("0.##")))+"% damage. Each direct hit builds one Chakra Point on each victim.");
    // Each slot gets its own family holding exactly one variant, so the loadout offers no
    // alternatives.
    var fam=ScriptableObject.CreateInstance<SkillFamily>();fam.name="YoungNejiFamily"+i;fam.variants=new[]{new SkillFamily.Variant{skillDef=def,viewableNode=new ViewablesCatalog.Node(def.name,false,null)}};
    // The family is written into GenericSkill through reflection by field name. If that field is
    // absent, GetField returns null and SetValue throws, which aborts Build.
    typeof(GenericSkill).GetField("_skillFamily",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public).SetValue(skills[i],fam);
    defs.Add(def);families.Add(fam);
   }
   // The third argument to InstantiateClone is false, so the display clone is not registered as a
   // network prefab.
   display=PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"),"YoungNejiDisplay",false);Visual.Build(display,1f);
   // Clearing the runtime controllers stops the Commando display animations from driving the
   // visual built on this prefab.
   foreach(var animator in display.GetComponentsInChildren<Animator>(true)){animator.enabled=false;animator.runtimeAnimatorController=null;}
   // Sound components are matched by type name string, which needs no compile-time reference to
   // their types.
   foreach(var component in display.GetComponentsInChildren<Component>(true))
    if(component&&(component.GetType().Name=="AkEvent"||component.GetType().Name=="AkAmbient"||component.GetType().Name=="PlaySoundOnEvent"))
     UnityEngine.Object.DestroyImmediate(component);
   var vanillaSkin=display.GetComponent<ModelSkinController>();
   // Removing Commando's ModelSkinController keeps its skin data off the display.
   if(vanillaSkin)UnityEngine.Object.DestroyImmediate(vanillaSkin);
   // desiredSortPosition 106 sets where the survivor appears in character select ordering.
   survivor=ScriptableObject.CreateInstance<SurvivorDef>();survivor.name="YoungNejiSurvivor";survivor.cachedName="YoungNeji";survivor.bodyPrefab=body;survivor.displayPrefab=display;survivor.displayNameToken="NEJI_NAME";survivor.descriptionToken="NEJI_DESC";survivor.primaryColor=b.bodyColor;survivor.desiredSortPosition=106;
  }
  /// <summary>
  /// The ContentPack identifier has a non-public setter, so it is set through reflection. All
  /// content is read from static fields filled during Build, and NejiDeath is registered alongside
  /// the skill states because the body uses it as its death state.
  /// </summary>
  class Provider:IContentPackProvider{ContentPack p=new ContentPack();public string identifier=>Id;public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs a){typeof(ContentPack).GetProperty("identifier").GetSetMethod(true).Invoke(p,new object[]{Id});p.bodyPrefabs.Add(new[]{body});p.survivorDefs.Add(new[]{survivor});p.skillDefs.Add(defs.ToArray());p.skillFamilies.Add(families.ToArray());p.effectDefs.Add(Feedback.effects.ToArray());p.entityStateTypes.Add(new[]{typeof(GentleFist),typeof(Rotation),typeof(Substitution),typeof(SixtyFourPalms),typeof(NejiDeath)});a.ReportProgress(1);yield break;}
   /// <summary>
   /// Copies the pack prepared in LoadStaticContentAsync into the output in a single step.
   /// </summary>
   public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs a){ContentPack.Copy(p,a.output);a.ReportProgress(1);yield break;}
   public IEnumerator FinalizeAsync(FinalizeAsyncArgs a){a.ReportProgress(1);yield break;}}
}
/// <summary>
/// Config entries are bound once in Init. Other code reads .Value, mostly at Build time for text
/// and cooldowns.
/// </summary>
public static class Tuning{
 public static ConfigEntry<float>[] Primary; public static ConfigEntry<float> PrimaryReach,PrimaryProc,StackDuration,StackBonus,Awareness,RotationDuration,RotationRadius,RotationDamage,RotationInterval,RotationCooldown,SubDistance,SubCooldown,PalmsInnerRadius,PalmsRadius,PalmsHeight,PalmsLowerTolerance,PalmsDuration,PalmsDamage,PalmsProc,PalmsCooldown; public static ConfigEntry<int> StackCap;
 public static void Init(ConfigFile c){
  // Binds five per-hit coefficients; the defaults 2.55, 2.55, 3.1875, 3.1875 and 5.1 appear in the
  // primary text as 255 / 255 / 318.75 / 318.75 / 510%.
  Primary=new ConfigEntry<float>[5];for(int i=0;i<5;i++)Primary[i]=c.Bind("Gentle Fist","Hit"+(i+1)+"Damage",new[]{2.55f,2.55f,3.1875f,3.1875f,5.1f}[i],"Provisional body-damage coefficient.");
  PrimaryReach=c.Bind("Gentle Fist","Reach",2.5f,"Metres, forward melee.");PrimaryProc=c.Bind("Gentle Fist","ProcCoefficient",.7f,"Per victim per strike.");
  StackCap=c.Bind("Byakugan","StackCap",8,"Personal per-enemy cap.");StackDuration=c.Bind("Byakugan","StackDuration",6f,"Seconds refreshed by direct primary hit.");StackBonus=c.Bind("Byakugan","BonusPerStack",.05f,"Additional Rotation and barrage damage per stored point.");Awareness=c.Bind("Byakugan","AwarenessRange",60f,"Level-one local awareness range; gains 2.5 metres per character level.");
  RotationDuration=c.Bind("Rotation","MaximumHold",4f,"Seconds.");RotationRadius=c.Bind("Rotation","Radius",4f,"Metres.");RotationDamage=c.Bind("Rotation","DamagePerPulse",3.25f,"Body damage; provisional.");RotationInterval=c.Bind("Rotation","PulseInterval",.25f,"Seconds, independent of attack speed.");RotationCooldown=c.Bind("Rotation","Cooldown",8f,"Seconds after release.");
  SubDistance=c.Bind("Substitution","Distance",24f,"Maximum travel, metres.");SubCooldown=c.Bind("Substitution","Cooldown",6f,"Seconds.");
  // Init stores these values as given; the minimum heights named in the descriptions appear only
  // through Mathf.Max in the skill text.
  PalmsInnerRadius=c.Bind("64 Palms","ActivationRadius",8f,"At least one reachable enemy inside the inner horizontal cylinder. Not rechecked after activation.");PalmsRadius=c.Bind("64 Palms","TargetRadius",22.5f,"Fixed world-space field horizontal radius, metres.");PalmsHeight=c.Bind("64 Palms","CylinderHeight",30f,"Vertical reach above activation core, minimum 15 metres. Diagram grounding is independent.");PalmsLowerTolerance=c.Bind("64 Palms","LowerTolerance",20f,"Vertical reach below activation core, minimum 20 metres.");PalmsDuration=c.Bind("64 Palms","Duration",5.5f,"Legacy authored duration setting; RC02 uses the fixed language timeline, independent of attack speed.");PalmsDamage=c.Bind("64 Palms","DamagePerStrike",1.875f,"Exactly 64 palms maximum. Final palm also damages collateral enemies once within 6 metres, excluding its direct victim.");PalmsProc=c.Bind("64 Palms","ProcCoefficient",.1f,"Per scheduled strike.");PalmsCooldown=c.Bind("64 Palms","Cooldown",18f,"Seconds.");
 }}
/// <summary>
/// Reads a PNG from the Visual.Assets folder. LoadImage resizes the 2x2 placeholder to the image
/// size, and the sprite covers the whole texture with a centred pivot. A missing file makes
/// File.ReadAllBytes throw.
/// </summary>
public static class Icons{public static Texture2D Texture(string name){var t=new Texture2D(2,2);ImageConversion.LoadImage(t,File.ReadAllBytes(Path.Combine(Visual.Assets,name+".png")));return t;}public static Sprite Load(string name){var t=Texture(name);return Sprite.Create(t,new Rect(0,0,t.width,t.height),new Vector2(.5f,.5f));}}
/// <summary>
/// live holds corpses in spawn order so the oldest can be removed once the cap is passed. expires
/// is an absolute Time.time value.
/// </summary>
public class RagdollRC:MonoBehaviour{static readonly Queue<RagdollRC> live=new Queue<RagdollRC>();public Rigidbody[] pieces;float expires;public bool impulseApplied;
 public static void Spawn(CharacterBody body,Visual visual){
  var neji=body.GetComponent<NejiBody>();
  // Spawning happens only once per body: the corpse reference assigned below makes later calls
  // return here.
  if(!neji||neji.corpse||!visual)return;
  neji.deathStarted=true;DeathReliability.Cleanup(body);
  var voice=body.GetComponent<NejiVoice>();if(voice)voice.enabled=false;
  var ownedFx=body.GetComponent<OwnedFx>();if(ownedFx)ownedFx.Clear();
  // Carries the body's momentum into the corpse, capped at 9 m/s, so a 20 m/s fall becomes 9 m/s.
  Vector3 currentVelocity=body.characterMotor?Vector3.ClampMagnitude(body.characterMotor.velocity,9f):Vector3.zero;
  // The Visual component is disabled before cloning, so the copy is instantiated with its Visual
  // already off.
  visual.player.Stop();visual.player.enabled=false;visual.enabled=false;
  // The corpse is a root object, so the source's world scale becomes its local scale.
  var corpse=Instantiate(visual.gameObject,visual.transform.position,visual.transform.rotation);corpse.name="Young Neji cosmetic ragdoll";corpse.transform.localScale=visual.transform.lossyScale;
  var corpseVisual=corpse.GetComponent<Visual>();corpseVisual.enabled=false;
  var sampler=corpse.GetComponent<Animation>();sampler.Stop();sampler.enabled=false;
  var r=corpse.AddComponent<RagdollRC>();neji.corpse=r;r.expires=Time.time+12f;
  corpse.SetActive(true);
  foreach(var renderer in corpse.GetComponentsInChildren<Renderer>(true)){renderer.enabled=true;renderer.forceRenderingOff=false;}
  // Resetting the Weapon machine to its main state ends any skill state still running on the dead
  // body.
  foreach(var machine in body.GetComponents<EntityStateMachine>())if(machine.customName=="Weapon")machine.SetNextStateToMain();
  // ToDictionary throws on duplicate bone names, and each bones[n] lookup below throws if a listed
  // bone is missing.
  var bones=corpseVisual.bones.ToDictionary(t=>t.name,t=>t);var rbs=new Dictionary<string,Rigidbody>();
  string[] names={"pelvis","chest","head","upper_arm.L","forearm.L","hand.L","upper_arm.R","forearm.R","hand.R","thigh.L","shin.L","foot.L","thigh.R","shin.R","foot.R"};
  // Mass is 10 for the pelvis and chest, 4 for the head and 2 for the limbs, so the torso
  // dominates the motion. The pieces sit on the debris layer.
  foreach(string n in names){var bone=bones[n];bone.gameObject.layer=LayerIndex.debris.intVal;var rb=bone.gameObject.AddComponent<Rigidbody>();rb.mass=n=="pelvis"||n=="chest"?10:n=="head"?4:2;rb.drag=.15f;rb.angularDrag=1f;rb.maxAngularVelocity=9f;rb.maxDepenetrationVelocity=3f;rb.interpolation=RigidbodyInterpolation.Interpolate;rb.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;rb.solverIterations=12;rb.solverVelocityIterations=4;rbs[n]=rb;
   // Picks the next bone along the limb to size the collider; for example upper_arm.L maps to
   // forearm.L and chest to neck. Hands, feet and the head get null and therefore a sphere.
   string child=n.StartsWith("upper_arm")?n.Replace("upper_arm","forearm"):n.StartsWith("forearm")?n.Replace("forearm","hand"):n.StartsWith("thigh")?n.Replace("thigh","shin"):n.StartsWith("shin")?n.Replace("shin","foot"):n=="pelvis"?"chest":n=="chest"?"neck":null;
   var capsule=new GameObject("Cosmetic terrain collider");capsule.layer=LayerIndex.debris.intVal;capsule.transform.SetParent(bone,false);
   float radius=n=="head"?.13f:n=="chest"?.15f:n=="pelvis"?.13f:n.StartsWith("thigh")?.085f:.06f;
   // The capsule sits halfway to the child bone, aligned with it, and its height is 94% of that
   // distance but never less than its diameter. For a 0.3 length and 0.06 radius, the height is
   // 0.282.
   if(child!=null){var local=bone.InverseTransformPoint(bones[child].position);capsule.transform.localPosition=local*.5f;capsule.transform.localRotation=Quaternion.FromToRotation(Vector3.up,local.normalized);var col=capsule.AddComponent<CapsuleCollider>();col.direction=1;col.radius=radius;col.height=Mathf.Max(radius*2f,local.magnitude*.94f);}
   else{var col=capsule.AddComponent<SphereCollider>();col.radius=radius;}}
  // Each piece is jointed to its nearest ragdoll ancestor; the pelvis remains the root body.
  foreach(var pair in rbs){
   if(pair.Key=="pelvis")continue;
   Transform ancestor=pair.Value.transform.parent;
   while(ancestor&&!rbs.Values.Any(rb=>rb.transform==ancestor))ancestor=ancestor.parent;
   // Bones with no ragdoll ancestor are attached to the pelvis.
   if(!ancestor)ancestor=bones["pelvis"];
   var j=pair.Value.gameObject.AddComponent<CharacterJoint>();
   // Shins allow 70 degrees of swing on one axis and 8 on the other, like a hinge, while other
   // joints allow 45 and 30. Twist is limited to ±30 degrees for every joint.
   j.connectedBody=ancestor.GetComponent<Rigidbody>();j.anchor=Vector3.zero;j.autoConfigureConnectedAnchor=true;j.enableCollision=false;j.enablePreprocessing=false;j.enableProjection=true;j.projectionDistance=.03f;j.projectionAngle=8f;j.axis=Vector3.right;j.swingAxis=Vector3.forward;j.lowTwistLimit=new SoftJointLimit{limit=-30};j.highTwistLimit=new SoftJointLimit{limit=30};j.swing1Limit=new SoftJointLimit{limit=pair.Key.StartsWith("shin")?70:45};j.swing2Limit=new SoftJointLimit{limit=pair.Key.StartsWith("shin")?8:30};}
  // Disables collisions between every pair of the corpse's own colliders, so neighbouring pieces
  // do not push each other apart.
  var cols=corpse.GetComponentsInChildren<Collider>();foreach(var a in cols)foreach(var b in cols)if(a!=b)Physics.IgnoreCollision(a,b,true);
  // Only bodies alive at this moment are ignored; characters spawned later still collide with the
  // corpse.
  foreach(var other in CharacterBody.readOnlyInstancesList)if(other){foreach(var c in other.GetComponentsInChildren<Collider>()){foreach(var mine in cols)Physics.IgnoreCollision(mine,c,true);}}
  // Every piece starts with the same clamped velocity, so the corpse moves off as one unit before
  // the impulse is applied.
  r.pieces=rbs.Values.ToArray();foreach(var rb in r.pieces)rb.velocity=currentVelocity;
  foreach(var renderer in visual.GetComponentsInChildren<Renderer>())renderer.enabled=false;
  r.ApplyImpulse(neji.deathImpulse);
  // Keeps at most six corpses by destroying the oldest. Entries already destroyed by Update
  // compare as null and are skipped.
  live.Enqueue(r);while(live.Count>6){var old=live.Dequeue();if(old)UnityEngine.Object.Destroy(old.gameObject);}
  Diagnostics03.Write("RAGDOLL created bodies="+r.pieces.Length+" impulse="+neji.deathImpulse+" gravity="+(body.characterMotor?body.characterMotor.gravityParameters.channeledAntiGravityGranterCount:0)+" barrage="+neji.barrage+" rotation="+neji.rotating);
 }
 public void ApplyImpulse(Vector3 impulse){
  // Runs at most once per corpse. It ignores impulses under 0.1 in magnitude and does nothing
  // before pieces is assigned.
  if(impulseApplied||impulse.sqrMagnitude<.01f||pieces==null)return;
  // Scales the impulse down by 60 and caps the result at 12 m/s, so 600 becomes 10 m/s and 1200 is
  // capped to 12 m/s.
  impulseApplied=true;var velocityImpulse=Vector3.ClampMagnitude(impulse/60f,12f);
  // VelocityChange ignores mass, so pieces of 10 and 2 receive the same speed change.
  foreach(var b in pieces)b.AddForce(velocityImpulse,ForceMode.VelocityChange);
  Diagnostics03.Write("RAGDOLL velocityImpulse="+velocityImpulse+" speed="+velocityImpulse.magnitude);
 }
 /// <summary>
 /// Destroys the corpse 12 seconds after spawning; the queue keeps the destroyed reference until it
 /// is dequeued.
 /// </summary>
 void Update(){if(Time.time>expires)UnityEngine.Object.Destroy(gameObject);}}
/// <summary>
/// Writes nothing unless enabled is set, and it depends on Plugin.instance having been assigned in
/// Awake.
/// </summary>
public static class Diagnostics03{public static bool enabled;public static void Write(string text){if(enabled)Plugin.instance.Log.LogInfo("NEJI03 "+text);}}
}
