// Small replacement for Jotunn's RenderManager: there is no renderer here, so nothing is rendered.
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        /// <summary>View rotation for icons: from above and to the side.</summary>
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

        /// <summary>No renderer exists in this stand-in world (only called with a graphics device): returns null.</summary>
        public Sprite Render(GameObject target, Quaternion rotation) => null;
    }
}
