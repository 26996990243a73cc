// Stand-in for the game's content loading (RoR2.ContentManagement), which no registry serves. It does the
// start of the game after the plug-ins have loaded: LoadContent asks every subscriber of
// collectContentPackProviders for its providers, runs each provider's three steps to the end, keeps the
// packs they fill and hands them to the catalogs, then fires RoR2Application.onLoad.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    /// <summary>Progress of one loading step, from 0 to 1.</summary>
    public class ContentLoadArgs
    {
        public float progress;
        public void ReportProgress(float value) => progress = value;
    }
    public class LoadStaticContentAsyncArgs : ContentLoadArgs { }
    public class GetContentPackAsyncArgs : ContentLoadArgs
    {
        /// <summary>The pack the provider fills.</summary>
        public ContentPack output;
    }
    public class FinalizeAsyncArgs : ContentLoadArgs { }

    /// <summary>An ordered list of assets of one kind in a content pack.</summary>
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public void Add(T[] assets) => items.AddRange(assets);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier { get; internal set; }
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        /// <summary>Adds every asset of src to dest and gives dest src's identifier.</summary>
        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
            dest.projectilePrefabs.Add(src.projectilePrefabs.ToArray());
            dest.survivorDefs.Add(src.survivorDefs.ToArray());
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.skillFamilies.Add(src.skillFamilies.ToArray());
            dest.effectDefs.Add(src.effectDefs.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

        /// <summary>Asked once, at LoadContent, for the providers of every plug-in.</summary>
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        static readonly List<ContentPack> packs = new List<ContentPack>();

        /// <summary>
        /// The game's start once the plug-ins have loaded (the host calls it): collects the providers, runs their
        /// steps to the end, fills the catalogs from the packs and fires RoR2Application.onLoad. Runs once.
        /// </summary>
        public static void LoadContent()
        {
            if (packs.Count > 0) return;
            UnityEngine.AddressableAssets.Addressables.game = LegacyResourcesAPI.Addressable;
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (var provider in providers) Finish(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (var provider in providers)
            {
                var args = new GetContentPackAsyncArgs { output = new ContentPack() };
                Finish(provider.GenerateContentPackAsync(args));
                if (args.output.identifier == null) args.output.identifier = provider.identifier;
                packs.Add(args.output);
            }
            foreach (var provider in providers) Finish(provider.FinalizeAsync(new FinalizeAsyncArgs()));
            BodyCatalog.Init(packs.SelectMany(p => p.bodyPrefabs));
            SurvivorCatalog.Init(packs.SelectMany(p => p.survivorDefs));
            SkillCatalog.Init(packs.SelectMany(p => p.skillDefs), packs.SelectMany(p => p.skillFamilies));
            EffectCatalog.Init(packs.SelectMany(p => p.effectDefs));
            EntityStates.EntityStateCatalog.Init(packs.SelectMany(p => p.entityStateTypes));
            ProjectileCatalog.Init(packs.SelectMany(p => p.projectilePrefabs));
            RoR2Application.Loaded();
        }

        /// <summary>Runs a loading step to its end, nested steps included.</summary>
        static void Finish(IEnumerator step)
        {
            var stack = new Stack<IEnumerator>();
            if (step != null) stack.Push(step);
            while (stack.Count > 0)
            {
                if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                if (stack.Peek().Current is IEnumerator nested) stack.Push(nested);
            }
        }
    }
}
