/*
 * Turns the arena into a step-based environment for an outside agent. Input casts one byte to an
 * action on the player's controller. Output packs an end flag, a reward and the main camera's
 * current image into one byte array. Leaving the arena's trigger collider ends the round. When the
 * nonplayer leaves, the reward is 10; when the player leaves, it is 0. The matching stun and roar
 * flags are then set on both avatars. Start sizes the buffers from the main camera's render
 * texture, so that texture must exist before this object starts.
 */
using belviza.Bradetro.Scripts.Neurosmash.Agent;
using UnityEngine;

namespace belviza.Bradetro.Scripts.Neurosmash
{
    [RequireComponent(typeof(Collider))]
    public class Environment : MonoBehaviour
    {
        #region Fields & Properties

        /// <summary>
        /// One reused buffer: byte 0 is the end flag, byte 1 the reward, and three RGB bytes per
        /// pixel follow.
        /// </summary>
        private byte[] _data;
        private byte _end;
        private byte _reward;
        private int _height;
        private int _width;
        private Texture2D _state;
        private RenderTexture _targetTexture;

        [SerializeField]
        private AvatarController nonplayer;

        [SerializeField]
        private AvatarController player;

        public byte Input
        {
            // Write-only; the player's agent must be a PlayerController, or the cast throws.
            set => ((PlayerController) player.AgentController).Action = (Action) value;
        }

        public byte[] Output
        {
            get
            {
                _data[0] = _end;
                _data[1] = _reward;

                // ReadPixels reads from the active render texture, so the camera's target is made
                // active first.
                RenderTexture.active = _targetTexture;
                _state.ReadPixels(new Rect(0.0F, 0.0F, _width, _height), 0, 0);
                _state.Apply();

                Color32[] pixels = _state.GetPixels32();

                for (var i = 0; i < _height; ++i)
                {
                    for (var j = 0; j < _width; ++j)
                    {
                        // Rows are stored top first, while ReadPixels rows start at the bottom.
                        // With a 4x4 image, row i=0 and column j=1 give 3*(1+3*4)=39, so that
                        // pixel goes to bytes 41 to 43, in the last row.
                        int index = 3 * (j - i * _width + (_height - 1) * _width);
                        int position = j + i * _width;

                        _data[index + 2] = pixels[position].r;
                        _data[index + 3] = pixels[position].g;
                        _data[index + 4] = pixels[position].b;
                    }
                }

                // Returns the same array on every call, so the next read overwrites what a caller
                // kept.
                return _data;
            }
        }

        #endregion

        #region Callbacks

        private void Reset()
        {
            // Players
            nonplayer = null;
            player = null;
        }

        #endregion

        #region Methods

        private void Start()
        {
            if (Camera.main != null)
            {
                _targetTexture = Camera.main.targetTexture;
                _height = _targetTexture.height;
                _width = _targetTexture.width;
            }

            // Two header bytes plus three per pixel: 768 by 768 gives 2 + 1,769,472 = 1,769,474
            // bytes.
            _data = new byte[2 + 3 * _width * _height];
            _state = new Texture2D(_width, _height);
        }

        private void OnTriggerExit(Collider other)
        {
            var otherPlayer = other.GetComponent<AvatarController>();

            // Colliders without either avatar change nothing, and once set, end and reward stay on
            // this instance for every later Output.
            if (otherPlayer == nonplayer)
            {
                _end = 1;
                _reward = 10;
                nonplayer.AnimationController.EnableStun();
                player.AnimationController.EnableRoar();
            }
            else if (otherPlayer == player)
            {
                _end = 1;
                _reward = 0;
                nonplayer.AnimationController.EnableRoar();
                player.AnimationController.EnableStun();
            }
        }

        #endregion
    }
}
