/*
 * Renders one character into a RenderTexture from an offscreen booth: a root object holding a
 * body, a disabled camera and two point lights, all put on a dedicated layer. A build call
 * (TryBuild, TryBuildPortrait or TryBuildEntity) must come first; it resolves the layer, creates
 * the rig and body, frames the camera on the whole body or on the head, and sizes the texture.
 * Dress, Turn and FaceFront change the subject and mark a render as pending, and each SetVisible
 * call decides whether the camera is enabled, so a Still preview redraws only after a change.
 * Dispose frees the texture and the rig.
 */
using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.Rendering.Universal;
namespace GameClient
{
    internal sealed class CharacterPreview
    {
        public const string LayerName = "CharacterPreview";
        /// <summary>
        /// Rigs sit 10000 units below the origin, and booth n is offset 200·n along x, so the first
        /// three booths sit at x = 0, 200 and 400.
        /// </summary>
        private static readonly Vector3 Stage = new Vector3(0f, -10000f, 0f);
        private const float BoothSpacing = 200f;
        /// <summary>
        /// Static and only ever incremented, so every rig built by any instance, rebuilds included,
        /// takes a new slot.
        /// </summary>
        private static int _booths;
        private const float FieldOfView = 30f;
        /// <summary>
        /// Shared by all instances so HideFromEveryOtherCamera strips the preview layer from other
        /// cameras but never from any booth's own.
        /// </summary>
        private static readonly HashSet<Camera> BoothCameras = new HashSet<Camera>();
        /// <summary>
        /// Full-body framing shows 1.25 times the body height.
        /// </summary>
        private const float Headroom  = 1.25f;
        private const float EyeLift = 0.04f;

        private const float KeyIntensity = 2.6f;
        private const float FillIntensity = 1.1f;
        private static readonly Vector3 KeyOffset = new Vector3(-0.44f,  0.52f, 0.64f);
        private static readonly Vector3 FillOffset = new Vector3( 0.56f,  0.08f, 0.48f);
        /// <summary>
        /// The span the light intensities are set for; Frame scales intensity by the square of span
        /// over this.
        /// </summary>
        private static readonly float TunedSpan = BodySize.Player.Height * Headroom;
        /// <summary>
        /// HeadShot frames the larger of 22% of the height and 90% of the radius, and HeadAir adds
        /// 8% of that span above the top of the body.
        /// </summary>
        private const float HeadShare = 0.22f;
        private const float HeadWidth = 0.9f;
        private const float HeadAir = 0.08f;
        private const float PortraitYaw = -45f;
        public const string PortraitAnchorName = "PortraitAnchor";
        public const float DegreesPerPixel = 0.6f;
        private const float FrontYaw = 0f;
        private readonly string _boothName;
        private GameObject _root;
        private Transform _body;
        private Camera _camera;
        private Light _key;
        private Light _fill;
        private BodyPieces _wardrobe;
        private RenderTexture _texture;
        /// <summary>
        /// -1 until ResolveLayer finds the layer.
        /// </summary>
        private int _layer = -1;
        /// <summary>
        /// Together with _dressedFor and _dressedCharacter, lets Dress skip work when nothing has
        /// changed; Dispose sets it back to -1.
        /// </summary>
        private int _dressedVersion = -1;
        /// <summary>
        /// Starts true so the first visible call renders.
        /// </summary>
        private bool _renderPending = true;
        private bool _subjectIsEntity;
        private int _subjectEntityId;
        private int _subjectDefId;
        private int _width;
        private int _height;
        private float _yaw;
        /// <summary>
        /// Set when the layer is missing or a player build fails; every later build call then
        /// returns false at once.
        /// </summary>
        private bool _refused;
        private WorldClient _dressedFor;
        private int _dressedCharacter;
        private BodyType _bodyType;
        public CharacterPreview(string boothName)
        {
            _boothName = boothName;
        }
        public bool IsReady { get { return _texture != null && _body != null; } }
        public RenderTexture Texture { get { return _texture; } }
        public bool Still { get; set; }
        public bool TryBuild(SimRunner runner, int width, int height)
        {
            return TryBuild(runner, width, height, portrait: false);
        }
        public bool TryBuildPortrait(SimRunner runner, int width, int height)
        {
            return TryBuild(runner, width, height, portrait: true);
        }
        private bool TryBuild(SimRunner runner, int width, int height, bool portrait)
        {
            // Zero or negative sizes and a null runner fail without touching any state.
            if (_refused || runner == null || width <= 0 || height <= 0) return false;
            if (_root == null)
            {
                if (!ResolveLayer()) return false;
                // Only a first build can fail the preview for good; an existing rig is simply
                // resized.
                if (!Build(runner, portrait)) { _refused = true; return false; }
            }
            Resize(width, height);
            return IsReady;
        }
    
        public bool TryBuildEntity(WorldClient client, in EntityTable.Known known, int width, int height)
        {
            if (_refused || client == null || width <= 0 || height <= 0) return false;
            bool fresh = _root == null;
            if (fresh)
            {
                if (!ResolveLayer()) return false;
                BuildRig();
            }
            // The entity body is rebuilt for a new rig, after a player body, or when the entity id
            // or definition id differs; otherwise only the size is updated.
            if (fresh || !_subjectIsEntity || _subjectEntityId != known.EntityId
                || _subjectDefId != known.DefId)
            {
                BuildEntityBody(client, in known);
            }

            // A fresh rig stays inactive until SetVisible switches it on.
            if (fresh) _root.SetActive(false);
            Resize(width, height);
            return IsReady;
        }
        private bool ResolveLayer()
        {
            // NameToLayer returns -1 for an unknown name.
            _layer = LayerMask.NameToLayer(LayerName);
            if (_layer >= 0) return true;
            Debug.LogError("There is no 'CharacterPreview' layer, so a character preview "
                + "cannot be drawn without putting a spare body in the world. Add it in "
                + "Project Settings ▸ Tags and Layers, at any free user slot.");
            _refused = true;
            return false;
        }
        private bool Build(SimRunner runner, bool portrait)
        {
            // Returns false without building anything, and TryBuild then marks the preview
            // refused.
            if (runner.PlayerPrefab == null) return false;
            BuildRig();
            _yaw = portrait ? PortraitYaw : FrontYaw;
            // _bodyType holds its default on a first build; Dress rebuilds the body if the
            // appearance calls for another type.
            BuildBody(_bodyType);
            if (portrait)
            {
                HeadShot(in BodySize.Player, _body.gameObject, out Vector3 focus, out float span);
                Frame(focus, span);
            }
            else
            {
                float h = BodySize.Player.Height;
                Frame(new Vector3(0f, h * 0.5f, 0f), h * Headroom);
            }

            _root.SetActive(false);
            return true;
        }
        private void BuildRig()
        {
            string name = "CharacterPreviewRig (" + _boothName + ")";
            // GameObject.Find sees only active objects, so an active rig with this name, which
            // another preview with the same booth name would also use, is destroyed first.
            GameObject stale = GameObject.Find(name);
            if (stale != null) Object.Destroy(stale);
            _root = new GameObject(name);
            _root.transform.position = Stage + new Vector3(_booths++ * BoothSpacing, 0f, 0f);
            BuildCamera(_layer);
            BuildLights(_layer);
        }
        private void BuildBody(BodyType bodyType)
        {
            _bodyType = bodyType;
            // The old body and its wardrobe go together, since the wardrobe is attached to that
            // body.
            if (_body != null)
            {
                Object.Destroy(_body.gameObject);
                _body = null;
                _wardrobe = null;
            }

            GameObject body = Avatars.CreatePlayer(
                Avatars.BodyPrefab(bodyType), "PreviewBody", in BodySize.Player);
            body.transform.SetParent(_root.transform, false);
            _body = body.transform;
            _body.localPosition = Vector3.zero;
            _body.localRotation = Quaternion.Euler(0f, _yaw, 0f);
            // Set after parenting so the new body and all its children land on the preview layer.
            SetLayer(_root, _layer);
            _wardrobe = BodyPieces.Attach(body, bodyType);
            _subjectIsEntity = false;
            _renderPending = true;
        }
        private void BuildEntityBody(WorldClient client, in EntityTable.Known known)
        {
            _subjectIsEntity = true;
            _subjectEntityId = known.EntityId;
            _subjectDefId = known.DefId;
            if (_body != null)
            {
                Object.Destroy(_body.gameObject);
                _body = null;
                _wardrobe = null;
            }

            // The root is active while the body is made and dressed, and returned to its prior
            // state at the end.
            bool wasActive = _root.activeSelf;
            if (!wasActive) _root.SetActive(true);

            GameObject body = Avatars.CreateEntity(in known, out Transform facing);
            body.name = "PortraitBody";
            body.transform.SetParent(_root.transform, false);

            _body = body.transform;
            _body.localPosition = Vector3.zero;
            _yaw = PortraitYaw;
            _body.localRotation = Quaternion.Euler(0f, PortraitYaw, 0f);
            // When CreateEntity reports a facing transform, the body is turned 180 degrees instead
            // of to the portrait angle.
            if (facing != null) { _yaw = 180f; _body.localRotation = Quaternion.Euler(0f, 180f, 0f); }
            SetLayer(_root, _layer);

            Avatars.DressEntity(client, body, in known);
            // Applied again so pieces DressEntity added also move onto the preview layer.
            SetLayer(_root, _layer);

            // An entity with no definition is framed with player proportions.
            HeadShot(known.Def != null ? known.Def.Body : BodySize.Player,
                     body, out Vector3 focus, out float span);
            Frame(focus, span);
            _renderPending = true;

            if (!wasActive) _root.SetActive(false);
        }
        
        private void HeadShot(in BodySize size, GameObject body,
                              out Vector3 focus, out float span)
        {
            // For a height of 1.8 and radius 0.3, span is max(0.396, 0.27) = 0.396.
            span = Mathf.Max(size.Height * HeadShare, size.Radius * HeadWidth);
            Transform anchor = FindAnchor(body);
            if (anchor != null)
            {
                // Converted into root-local space, which is where Frame places the camera and
                // lights.
                focus = _root.transform.InverseTransformPoint(anchor.position);
                return;
            }

            // Continuing the example, chin = 1.8 + 0.396 × 0.08 ≈ 1.832, and the focus sits half a
            // span below it at about 1.634.
            float chin = size.Height + span * HeadAir;
            focus = new Vector3(0f, chin - span * 0.5f, 0f);
        }
        
        private static Transform FindAnchor(GameObject body)
        {
            foreach (Transform node in body.GetComponentsInChildren<Transform>(true))
            {
                if (node.name == PortraitAnchorName) return node;
            }
            return null;
        }
        
        private void Frame(Vector3 focus, float span)
        {
            // Distance at which span fills the 30° vertical view: tan(15°) ≈ 0.268, so a span of 2
            // puts the camera about 1 / 0.268 ≈ 3.73 units away.
            float distance = span * 0.5f / Mathf.Tan(FieldOfView * Mathf.Deg2Rad * 0.5f);
            // The camera stands in front along +z and is raised by 4% of the span, then looks back
            // down at the focus.
            Vector3 at = focus + new Vector3(0f, span * EyeLift, distance);

            Transform camera = _camera.transform;
            camera.localPosition = at;
            camera.localRotation = Quaternion.LookRotation(focus - at, Vector3.up);
            // Light offsets grow with span, so intensity grows with its square; half the tuned
            // span gives a quarter of the tuned intensity.
            float scale = span / TunedSpan;
            Place(_key, focus + KeyOffset * span, KeyIntensity * scale * scale);
            Place(_fill, focus + FillOffset * span, FillIntensity * scale * scale);
        }
        
        private static void Place(Light light, Vector3 at, float intensity)
        {
            if (light == null) return;
            light.transform.localPosition = at;
            light.intensity = intensity;
        }
        
        private void BuildCamera(int layer)
        {
            GameObject cameraObject = new GameObject("PreviewCamera");
            cameraObject.transform.SetParent(_root.transform, false);
            _camera = cameraObject.AddComponent<Camera>();
            BoothCameras.Add(_camera);
            // The camera sees only the preview layer, and the clear color has zero alpha, so the
            // texture is transparent around the body.
            _camera.cullingMask = 1 << layer;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _camera.fieldOfView = FieldOfView;
            _camera.nearClipPlane = 0.05f;
            _camera.farClipPlane = 50f;
            _camera.orthographic = false;
            // Disabled until SetVisible enables it for a render.
            _camera.enabled = false;
            // Turns off post-processing, shadows and the extra color and depth textures for this
            // camera, and makes it a Base camera.
            UniversalAdditionalCameraData data = _camera.GetUniversalAdditionalCameraData();
            if (data != null)
            {
                data.renderPostProcessing = false;
                data.renderShadows = false;
                data.requiresColorOption = CameraOverrideOption.Off;
                data.requiresDepthOption = CameraOverrideOption.Off;
                data.renderType = CameraRenderType.Base;
            }
        }
        private void BuildLights(int layer)
        {
            _key = AddLight(layer, "Key");
            _fill = AddLight(layer, "Fill");
        }
        
        private Light AddLight(int layer, string name)
        {
            GameObject lightObject = new GameObject("Preview" + name + "Light");
            lightObject.transform.SetParent(_root.transform, false);
            lightObject.layer = layer;
            Light light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 12f;
            // Zero until Frame places the light and sets its intensity.
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            // The light affects only objects on the preview layer.
            light.cullingMask = 1 << layer;
            return light;
        }
        private void HideFromEveryOtherCamera()
        {
            if (_layer < 0) return;
            // Clears the preview layer bit; Camera.allCameras lists only enabled cameras, so a
            // camera enabled or created later keeps seeing the layer.
            int mask = ~(1 << _layer);
            foreach (Camera camera in Camera.allCameras)
            {
                if (camera == null || BoothCameras.Contains(camera)) continue;
                camera.cullingMask &= mask;
            }
        }
        private void Resize(int width, int height)
        {
            // Same size with a live texture keeps it; any change frees the old texture and makes a
            // new one.
            if (_texture != null && _width == width && _height == height) return;
            Release();
            _width = width;
            _height = height;
            // 24-bit depth buffer and 2× multisampling.
            _texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = LayerName,
                antiAliasing = 2
            };
            _texture.Create();
            if (_camera != null) _camera.targetTexture = _texture;
            _renderPending = true;
        }
        public void Dress(SimRunner runner, WorldClient client)
        {
            if (client == null) return;
            Dress(runner, client, client.CharacterId);
        }
        public void Dress(SimRunner runner, WorldClient client, int characterId)
        {
            if (_wardrobe == null || runner == null || client == null) return;
            AppearanceBook book = runner.Appearances;

            // Skips when the appearance book's version, the client instance and the character all
            // match the last dressing.
            if (_dressedVersion == book.Version && ReferenceEquals(_dressedFor, client)
                && _dressedCharacter == characterId) return;
            _dressedVersion = book.Version;
            _dressedFor = client;
            _dressedCharacter = characterId;
            BodyAppearance appearance = book.Of(characterId);
            // A different body type rebuilds the body, which also reattaches a fresh wardrobe
            // before it is applied.
            if (appearance.BodyType != _bodyType) BuildBody(appearance.BodyType);
            _wardrobe.Apply(client, in appearance);
            // Applied again so pieces the wardrobe added move onto the preview layer.
            SetLayer(_root, _layer);
            _renderPending = true;
        }
        public void SetVisible(bool visible)
        {
            if (_root == null) return;
            // Switching on renders once straight away — otherwise a panel that
            // is Still could sit empty until somebody rotated it.
            bool changed = _root.activeSelf != visible;
            if (changed)
            {
                _root.SetActive(visible);
                _renderPending = true;
            }
            // A preview that is not Still renders on every visible call; a Still one renders only
            // while a render is pending, and the camera stays in that state until the next call.
            bool render = visible && (!Still || _renderPending);
            if (render) _renderPending = false;
            if (_camera != null && _camera.enabled != render) _camera.enabled = render;
            // Run only when the rig has just been switched on.
            if (visible && changed) HideFromEveryOtherCamera();
        }
        public void Turn(float degrees)
        {
            // Yaw accumulates unbounded; Quaternion.Euler accepts any angle.
            _yaw += degrees;
            if (_body != null)
            {
                _body.localRotation = Quaternion.Euler(0f, _yaw, 0f);
                _renderPending = true;
            }
        }
        public void FaceFront()
        {
            _yaw = FrontYaw;
            if (_body != null)
            {
                _body.localRotation = Quaternion.Euler(0f, _yaw, 0f);
                _renderPending = true;
            }
        }
        public void Dispose()
        {
            Release();
            // Leaves _refused and the static booth counter as they are.
            if (_camera != null) BoothCameras.Remove(_camera);
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _body = null;
            _camera = null;
            _key = null;
            _fill = null;
            _wardrobe = null;
            _subjectIsEntity = false;
            _dressedVersion = -1;
        }
        private void Release()
        {
            if (_texture == null) return;
            // Detached from the camera before the texture is released.
            if (_camera != null) _camera.targetTexture = null;
            _texture.Release();
            Object.Destroy(_texture);
            _texture = null;
        }
        private static void SetLayer(GameObject root, int layer)
        {
            root.layer = layer;
            // Includes inactive children, so hidden parts of the body are on the layer too.
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                child.gameObject.layer = layer;
            }
        }
    }
}
