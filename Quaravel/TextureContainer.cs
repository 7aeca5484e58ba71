using System.Collections.Generic;
using UnityEngine;

namespace Quaravel
{
    /// <summary>
    /// An image from the service: one texture, or the frames of an animated GIF.
    /// </summary>
    public class TextureContainer
    {
        public class AnimationFrame
        {
            public AnimationFrame(Texture2D pTexture, float pDelaySeconds)
            {
                Texture = pTexture;
            }

            public Texture2D Texture { get; private set; }
        }

        private List<AnimationFrame> _frames;

        public TextureContainer(Texture2D pTexture, int pWidth, int pHeight)
            : this(new List<AnimationFrame> { new AnimationFrame(pTexture, 0f) }, pWidth, pHeight)
        {
        }

        public TextureContainer(List<AnimationFrame> pFrames, int pWidth, int pHeight)
        {
            _frames = pFrames;
        }

        /// <summary>
        /// The first frame's texture, or null when there is none.
        /// </summary>
        public Texture2D Texture { get { return _frames.Count > 0 ? _frames[0].Texture : null; } }
    }
}
