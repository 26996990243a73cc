/*
 * Builds the character's default skin and a matching skin list for the selection display. It loads
 * shared glow materials and meshes from JSON asset files, and registers one effect prefab that
 * carries every networked cue. Server-side helpers pack a numeric kind plus positions and sizes
 * into effect data, or into a TechniqueMessage for some kinds. On every client, FeedbackCue reads
 * that kind back from genericFloat and branches to the matching visual, state change or sound.
 * Init must run before any Emit call, because the cue prefab is created there.
 */
using BepInEx.Configuration;
using RoR2;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using R2API.Networking; namespace YoungNeji {
	public static class DefaultAppearance {
		public static void Build(GameObject model) {
			SkinDef[] skins=new SkinDef[1];
			// The loop makes exactly one skin. Its renderer infos are the model's own base
			// renderer infos, and its name token is registered with the language table.
			for(int i=0;i<1;i++){skins[i]=ScriptableObject.CreateInstance<SkinDef>();skins[i].name="HenryYoungNejiVoiceSkin"+i;skins[i].nameToken="HENRY_NEJI_SKIN_DEFAULT";LanguageAPI.Add(skins[i].nameToken,"Young Neji");skins[i].icon=Icons.Load("Portrait");skins[i].rootObject=model;skins[i].baseSkins=Array.Empty<SkinDef>();skins[i].rendererInfos=model.GetComponent<CharacterModel>().baseRendererInfos;skins[i].gameObjectActivations=Array.Empty<SkinDef.GameObjectActivation>();skins[i].meshReplacements=Array.Empty<SkinDef.MeshReplacement>();skins[i].projectileGhostReplacements=Array.Empty<SkinDef.ProjectileGhostReplacement>();skins[i].minionSkinReplacements=Array.Empty<SkinDef.MinionSkinReplacement>();
				// SkinDefParams.FromSkinDef is found by reflection. When the type exists, its
				// result fills the skinDefParams field; when it does not, the skin is used without
				// it.
				var skinParams=typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams")?.GetMethod("FromSkinDef",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic);
				if(skinParams!=null)typeof(SkinDef).GetField("skinDefParams").SetValue(skins[i],skinParams.Invoke(null,new object[]{skins[i]}));}
			(model.GetComponent<ModelSkinController>()??model.AddComponent<ModelSkinController>()).skins=skins;
		}
		/// <summary>
		/// Reads the skins already built on the body's ModelSkinController, so Build must run on
		/// the body first. Each copy is re-rooted on the display model and given empty renderer
		/// infos.
		/// </summary>
		public static void BuildDisplay(GameObject display,GameObject body){
			var model=display.GetComponentInChildren<CharacterModel>(true); if(!model)throw new InvalidOperationException("Survivor display is missing its CharacterModel.");
			var skin=body.GetComponentInChildren<ModelSkinController>(true); var displayController=model.GetComponent<ModelSkinController>()??model.gameObject.AddComponent<ModelSkinController>(); var skins=new SkinDef[skin.skins.Length];
			for(int i=0;i<skins.Length;i++){ var source=skin.skins[i]; var copy=ScriptableObject.CreateInstance<SkinDef>(); copy.name=source.name; copy.nameToken=source.nameToken; copy.icon=source.icon; copy.unlockableDef=source.unlockableDef; copy.rootObject=model.gameObject; copy.baseSkins=Array.Empty<SkinDef>(); copy.rendererInfos=Array.Empty<CharacterModel.RendererInfo>(); copy.gameObjectActivations=Array.Empty<SkinDef.GameObjectActivation>(); copy.meshReplacements=Array.Empty<SkinDef.MeshReplacement>(); copy.projectileGhostReplacements=Array.Empty<SkinDef.ProjectileGhostReplacement>(); copy.minionSkinReplacements=Array.Empty<SkinDef.MinionSkinReplacement>(); var method=typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams")?.GetMethod("FromSkinDef",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic); if(method!=null)typeof(SkinDef).GetField("skinDefParams").SetValue(copy,method.Invoke(null,new object[]{copy})); skins[i]=copy; }
			displayController.skins=skins;
		}
	}
	/// <summary>
	/// JSON shape for mesh files: each vertex is three floats, each uv is two floats, and triangles
	/// is a flat index list read in groups of three.
	/// </summary>
	[Serializable] public class FieldData {
		public float[][] vertices; public float[][] uv; public int[] triangles;
	}
	public static class Feedback {
		/// <summary>
		/// Effect definitions to register; Init adds the cue prefab here.
		/// </summary>
		public static readonly System.Collections.Generic.List<EffectDef> effects=new System.Collections.Generic.List<EffectDef>();
		static GameObject cue; public static Material glow, field; public static Mesh fieldMesh, rotationMesh; public static Material rotationMat;
		public static uint serial;
		/// <summary>
		/// Invoked on the server with each emitted kind, before the cue is sent.
		/// </summary>
		public static Action<int> Emitted;
		public static void Init(){
			glow=new Material(Shader.Find("Hopoo Games/FX/Cloud Remap"));
			// Additive blending (SrcAlpha, One) with no depth write and no culling, on white
			// textures, so only the tint colors the glow.
			glow.SetColor("_TintColor",Color.white);glow.SetInt("_SrcBlend",(int)UnityEngine.Rendering.BlendMode.SrcAlpha);glow.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.One);glow.SetInt("_ZWrite",0);glow.SetInt("_Cull",0);
			glow.SetFloat("_AlphaBoost",1);glow.SetFloat("_AlphaBias",0);glow.SetFloat("_Boost",1);glow.SetFloat("_InvFade",0);glow.EnableKeyword("DISABLEREMAP");glow.DisableKeyword("USE_CLOUDS");glow.DisableKeyword("CALCTEXTUREALPHA");glow.renderQueue=3001;glow.mainTexture=Texture2D.whiteTexture;glow.SetTexture("_Cloud1Tex",Texture2D.whiteTexture);glow.SetTexture("_Cloud2Tex",Texture2D.whiteTexture);
			field=new Material(glow);field.mainTexture=Icons.Texture("Field");field.SetColor("_TintColor",new Color(.65f,1,.85f,.6f));
			// Follows the same steps as LoadMesh, writing the result into fieldMesh.
			using(var stream=File.OpenRead(Path.Combine(Visual.Assets,"FieldMesh.json"))){var data=(FieldData)new DataContractJsonSerializer(typeof(FieldData)).ReadObject(stream);fieldMesh=new Mesh();fieldMesh.vertices=data.vertices.Select(x=>new Vector3(x[0],x[1],x[2])).ToArray();fieldMesh.uv=data.uv.Select(x=>new Vector2(x[0],x[1])).ToArray();fieldMesh.triangles=data.triangles;fieldMesh.RecalculateBounds();fieldMesh.RecalculateNormals();}
			rotationMat=new Material(glow);rotationMat.mainTexture=Icons.Texture("RotationFlow");rotationMat.SetColor("_TintColor",new Color(.4f,.8f,1,.22f));rotationMesh=LoadMesh("RotationMesh.json");
			// A temporary object is cloned into a prefab and then destroyed. DoNotPool keeps each
			// cue a fresh instance.
			var asset=new GameObject("YoungNejiFeedback");asset.AddComponent<EffectComponent>();asset.AddComponent<VFXAttributes>().DoNotPool=true;asset.AddComponent<FeedbackCue>();cue=PrefabAPI.InstantiateClone(asset,"YoungNejiFeedback",false);UnityEngine.Object.DestroyImmediate(asset);effects.Add(new EffectDef(cue));
			// StormFx.Prepare is deferred until the application has finished loading.
			RoR2Application.onLoad+=StormFx.Prepare;
		}
		public static Mesh LoadMesh(string filename){using(var stream=File.OpenRead(Path.Combine(Visual.Assets,filename))){var data=(FieldData)new DataContractJsonSerializer(typeof(FieldData)).ReadObject(stream);var result=new Mesh{vertices=data.vertices.Select(x=>new Vector3(x[0],x[1],x[2])).ToArray(),uv=data.uv.Select(x=>new Vector2(x[0],x[1])).ToArray(),triangles=data.triangles};result.RecalculateBounds();result.RecalculateNormals();return result;}}
		/// <summary>
		/// Kinds 1, -1 and -2 go through TechniqueMessage. All other kinds spawn the cue with the
		/// kind in genericFloat. For example, Emit(2, contact, source, 0.6) reaches FeedbackCue's
		/// kind 2 branch, which plays the counter streak, the reflect visual and a sound.
		/// </summary>
		public static void Emit(int kind,Vector3 p,Vector3 end,float size=0f){
			if(!NetworkServer.active)return;
			if(Emitted!=null)Emitted(kind);
			if(kind==1||kind==-1||kind==-2){TechniqueMessage.Send(null,kind,p,end,size,0);return;}
			EffectManager.SpawnEffect(cue,new EffectData{origin=p,start=end,scale=size,genericFloat=kind},true);
		}
		public static void Owned(CharacterBody b,int kind,float value=0f,Vector3? point=null){if(!NetworkServer.active)return;TechniqueMessage.Send(b,kind,point??b.corePosition,Vector3.zero,value,0);}
		/// <summary>
		/// Trail is kind 6: clients stamp an afterimage one unit below the start, also play
		/// BurstFx, then a sound.
		/// </summary>
		public static void Trail(CharacterBody b,Vector3 start,Vector3 end){if(!NetworkServer.active)return;var data=new EffectData{origin=start,start=end,scale=.7f,genericFloat=6f};data.SetNetworkedObjectReference(b.gameObject);EffectManager.SpawnEffect(cue,data,true);}
		/// <summary>
		/// The owner's netId rides in genericUInt, so clients can find the Awareness whose body
		/// matches and mark the target with the count.
		/// </summary>
		public static void Mark(CharacterBody b,HealthComponent target,int count){if(!NetworkServer.active||!target)return;var data=new EffectData{genericFloat=9f,scale=count,genericUInt=b.netId.Value};data.SetNetworkedObjectReference(target.gameObject);EffectManager.SpawnEffect(cue,data,true);}
		/// <summary>
		/// Death is kind -3, with the impulse carried in start. Voice adds 10 to its kind, and the
		/// kind &gt;= 10 branch in FeedbackCue subtracts it again.
		/// </summary>
		public static void Death(CharacterBody b,Vector3 impulse){if(!NetworkServer.active)return;var data=new EffectData{genericFloat=-3f,start=impulse};data.SetNetworkedObjectReference(b.gameObject);EffectManager.SpawnEffect(cue,data,true);}        public static void Voice(CharacterBody b,int kind,uint token=0){ if(!NetworkServer.active)return; TechniqueMessage.Send(b,10+kind,b.corePosition,Vector3.zero,0,token); }    }
	/// <summary>
	/// Runs once on each client when a cue spawns, acts on its kind, then destroys the carrier
	/// object.
	/// </summary>
	public class FeedbackCue:MonoBehaviour {
		/// <summary>
		/// The finally block ends the profile sample even if Run throws.
		/// </summary>
		void Start(){var profile=Prof01.Start();try{Run();}finally{Prof01.End("cue",profile);}}
		void Run(){
			var data=GetComponent<EffectComponent>().effectData;
			var body=data.ResolveNetworkedObjectReference();
			// The kind is truncated from genericFloat, matching the whole numbers the senders
			// store.
			int kind=(int)data.genericFloat;
			// The impulse is stored on the body, and applied to the corpse only when one already
			// exists.
			if(kind==-3){if(body){var n=body.GetComponent<NejiBody>();if(n){n.deathImpulse=data.start;if(n.corpse)n.corpse.ApplyImpulse(data.start);}}}
			else if(kind==-1)SubstitutionLog.Spawn(data.origin);
			else if(kind==-2)Smoke01.Emit(data.origin,.65f);
			else if(kind==-4){if(body){var effect=body.GetComponent<BarrageSuspend04>();if(effect)effect.SetPause(data.start.x>0);}}
			else if(kind>=10){if(body){(body.GetComponent<NejiVoice>()??body.AddComponent<NejiVoice>()).Play(kind-10,(int)data.scale,data.genericUInt,(uint)data.start.x);}}
			else if(kind==9){if(body){var target=body.GetComponent<HealthComponent>();foreach(var app in UnityEngine.Object.FindObjectsOfType<Awareness>())if(app.body&&app.body.netId.Value==data.genericUInt)app.Mark(target,(int)data.scale);}}
			else if(kind==3||kind==4||kind==5){if(body){var effect=body.GetComponent<OwnedFx>()??body.AddComponent<OwnedFx>();if(kind==4)effect.Clear();else effect.Begin(kind,data.origin,data.start.x);}}
			else {
				// Kind 6 shares this final branch, so it also falls through to BurstFx and the
				// sound below.
				if(kind==6&&body)(body.GetComponent<Afterimage>()??body.AddComponent<Afterimage>()).Stamp(data.origin-Vector3.up);
				if(kind==2){CounterStreak.Emit(data.origin,data.start);Kaiten01.Reflect(data.origin);}
				// Kind 8 skips every visual here and only plays the sound.
				if(kind==7)FinalChakra.Emit(data.origin,data.start,data.scale);else if(kind==1)Smoke01.Emit(data.origin,1.15f);else if(kind==0)ChakraHit01.Emit(data.origin,data.origin-data.start,data.scale*2.4f);else if(kind!=8)BurstFx.Emit(data.origin,data.start,data.scale,kind);
				LocalSound.OneShot(kind,data.origin);}
			// The cue object is destroyed once it has been handled.
			Destroy(gameObject);
		}
	}
}
