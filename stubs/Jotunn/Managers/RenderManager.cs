// Stand-in for Jotunn's RenderManager: a render gives a blank placeholder sprite of the asked size (no
// renderers are rebuilt here).
using System;
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        public static RenderManager Instance { get; } = new RenderManager();

        public Sprite Render(RenderRequest renderRequest)
        {
            if (renderRequest.Target == null)
            {
                throw new ArgumentException("The render target is missing.");
            }
            // This stub gives a blank texture of the asked size, whereas Jotunn's RenderManager
            // renders the target into the sprite.
            var texture = new Texture2D(renderRequest.Width, renderRequest.Height);
            return Sprite.Create(texture, new Rect(0f, 0f, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
        }

        public class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            internal GameObject Target { get; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
        }
    }
}
