// Plain stand-in for Valheim's SoftReferenceableAssets: references to assets that are always loaded here.
using System;

namespace SoftReferenceableAssets
{
    public struct AssetID : IEquatable<AssetID>
    {
        public readonly int m_hash;

        public AssetID(int hash) => m_hash = hash;

        public bool IsValid => m_hash != 0;
        public bool Equals(AssetID other) => m_hash == other.m_hash;
        public override bool Equals(object obj) => obj is AssetID other && Equals(other);
        public override int GetHashCode() => m_hash;
        public static bool operator ==(AssetID a, AssetID b) => a.Equals(b);
        public static bool operator !=(AssetID a, AssetID b) => !a.Equals(b);
        public override string ToString() => m_hash.ToString("x8");
    }

    /// <summary>A reference to an asset held in memory: always loaded, so Load and Release have nothing to do.</summary>
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        private readonly T m_asset;

        public SoftReference(T asset)
        {
            m_asset = asset;
            m_assetID = new AssetID(asset != null ? asset.name.GetStableHashCode() : 0);
        }

        public bool IsValid => m_asset != null;
        public bool IsLoaded => m_asset != null;
        public T Asset => m_asset;
        public string Name => m_asset != null ? m_asset.name : "";

        public void Load()
        {
        }

        public void LoadAsync()
        {
        }

        public void Release()
        {
        }
    }
}
