/*
 * Places decorative cloud sprites over a scrolling map and shows or hides them per world. Cloud
 * descriptions are built once into Cloud objects, each with an on-screen and an off-screen
 * position. AssignCloudsToWorlds links every world's bounds to the clouds they intersect and
 * records the union of those clouds. ChangeClouds only marks a world dirty; LateUpdate then
 * applies the change, animating the cloud or snapping it, and keeps a cloud shown while any of its
 * related worlds wants it. In the same LateUpdate, pooled sprite objects go only to clouds that
 * overlap the scroll view's clip region along the scroll axis.
 */
using Garravel;
using System.Collections.Generic;
using UnityEngine;

namespace GameMap
{
    public class MapCloudsManager : MonoBehaviour
    {
        [NotEmptyReference]
        public UIScrollView                scrollView;
        [NotEmptyReference]
        public UIAtlas                     cloudsSpriteAtlas;
        /// <summary>
        /// Index i here matches clouds[i]; AssignCloudSprite relies on this ordering.
        /// </summary>
        public List<CloudDescription>      cloudsDescriptions;
        /// <summary>
        /// Looked up by sprite name when a sprite is assigned. Every sprite name used by a cloud
        /// needs an entry, or the dictionary lookup throws.
        /// </summary>
        public List<CloudColliderDescription> colliderDescriptions;
        /// <summary>
        /// Each cloud gets a random distance in this range, taken as an absolute value; the min and
        /// max are swapped if given in the wrong order.
        /// </summary>
        public float                       moveOutDistanceMin = 80f;
        public float                       moveOutDistanceMax = 120f;
        public float                       moveOutDurationMin = 0.5f;
        public float                       moveOutDurationMax = 1.5f;
        /// <summary>
        /// The delay and duration ranges are re-ordered on every applied change, so inspector edits
        /// take effect at run time.
        /// </summary>
        public float                       moveOutDelayMin = 0.1f;
        public float                       moveOutDelayMax = 0.5f;
        /// <summary>
        /// Number of sprite objects the pool prepares up front.
        /// </summary>
        public int                         initialPoolSize = 32;

        private Dictionary<string, CloudColliderDescription> colliderDescriptionsBySpriteName;
        private World[]                    worlds;
        private Cloud[]                    clouds;
        /// <summary>
        /// Set by ChangeClouds and cleared by UpdateWorldClouds; when false, LateUpdate only
        /// updates sprite visibility.
        /// </summary>
        private bool                       changed = false;
        /// <summary>
        /// Created at run time under this manager, used as the pool key for every cloud sprite, and
        /// destroyed in OnDestroy.
        /// </summary>
        private GameObject                 spriteGOPrefab;
        private GameObjectPool             pool;
        private Transform                  myTransform;

        private static readonly Vector3    SCALE_NORMAL = Vector3.one;
        /// <summary>
        /// Negative x mirrors a sprite horizontally for flipped descriptions.
        /// </summary>
        private static readonly Vector3    SCALE_FLIPPED = new Vector3(-1f, 1f, 1f);
        
        /// <summary>
        /// worldsBound and worldsDepth are parallel, so worldsDepth needs at least as many entries.
        /// The initializers run only once, so this also works before Awake. The worlds array is
        /// rebuilt each call, which resets every world's show state.
        /// </summary>
        public void AssignCloudsToWorlds(Bounds[] worldsBound, int[] worldsDepth, int depthSpace)
        {
            InitializeInternals();
            InitializeClouds();
            
            int worldsCount = worldsBound.Length;
            int clousCount = cloudsDescriptions.Count;
            this.worlds = new World[worldsCount];

            // Clear worlds list for clouds
            for(int i=0; i<clousCount; ++i)
            {
                Cloud cloud = clouds[i];
                cloud.relatedWorlds.Clear();
            }

            for(int i=0; i<worldsCount; ++i)
            {
                Bounds bound = worldsBound[i];
                int worldDepth = worldsDepth[i];

                World world = new World();
                this.worlds[i] = world;

                bool started = false;
                Bounds relatedCloudsBound = new Bounds();
                
                for(int j=0; j<clousCount; ++j)
                {
                    Cloud cloud = this.clouds[j];
                    
                    if(bound.Intersects(cloud.bounds))
                    {
                        cloud.relatedWorlds.Add(world);
                        world.relatedClouds.Add(cloud);
                        
                        // Random.Range on integers excludes its max: with worldDepth 100 and
                        // depthSpace 5 the depth is 96 to 99, just below the world. A cloud that
                        // intersects several worlds keeps the depth from the last one.
                        cloud.depth = worldDepth - Random.Range(1, depthSpace);

                        // The first intersecting cloud seeds the bounds, so the default zero
                        // bounds at the origin is never merged in. A world with no clouds keeps
                        // that default.
                        if(started)
                        {
                            relatedCloudsBound.Encapsulate(cloud.bounds);
                        }
                        else
                        {
                            started = true;
                            relatedCloudsBound = cloud.bounds;
                        }
                    }
                }

                world.relatedCloudsBound = relatedCloudsBound;
            }
        }

        /// <summary>
        /// Must be called after AssignCloudsToWorlds, since the index check reads worlds.
        /// Out-of-range indices are ignored. A call that does not change show leaves animateChange
        /// as it was.
        /// </summary>
        public void ChangeClouds(int worldIndex, bool show, bool animated)
        {
            if(IsWorldIndexValid(worldIndex))
            {
                World world = this.worlds[worldIndex];

                if(world.show != show)
                {
                    world.show = show;
                    world.animateChange = animated;
                    world.changed = true;
                    this.changed = true;
                }
            }
        }

        /// <summary>
        /// Gets the related clouds collider bounds, in defined space if specified or in clouds manager local space otherwise
        /// </summary>
        /// <returns>
        /// The world related cloud bounds.
        /// </returns>
        /// <param name='worldIndex'>
        /// World index.
        /// </param>
        /// <param name='inSpace'>
        /// Space in which coords should be transformed; managers local space will be used if not specified (default).
        /// </param>
        public Bounds GetWorldRelatedCloudBounds(int worldIndex, Transform inSpace)
        {
            // The matrix maps manager local space to world space and then into inSpace. An invalid
            // index returns an empty Bounds.
            if(IsWorldIndexValid(worldIndex))
            {
                World world = this.worlds[worldIndex];
                if(inSpace != null)
                {
                    return MathUtils.TransformBounds(inSpace.worldToLocalMatrix * myTransform.localToWorldMatrix, world.relatedCloudsBound);
                }
                return world.relatedCloudsBound;
            }
            return new Bounds();
        }

        #region Unity messages

        /// <summary>
        /// InitializeColliders runs only here, so the collider lookup exists only after Awake.
        /// </summary>
        protected void Awake()
        {
            InitializeInternals();
            InitializeClouds();
            InitializeColliders();
        }
        protected void OnEnable()
        {
        }
        protected void OnDisable()
        {
        }
        protected void OnDestroy()
        {
            // Cancels any running cloud animation before the references are dropped.
            if(clouds!=null)
            {
                for(int i=0, cnt=clouds.Length; i<cnt; ++i)
                {
                    clouds[i].Cleanup();
                }
            }
            if(spriteGOPrefab)
            {
                Destroy(spriteGOPrefab);
            }
            clouds = null;
            worlds = null;
            spriteGOPrefab = null;
            pool = null;
        }
        
        /// <summary>
        /// Pending state changes are applied first, so the visibility pass in the same frame sees
        /// the new states.
        /// </summary>
        void LateUpdate()
        {
            if(changed)
            {
                UpdateWorldClouds();
            }
            
            UpdateVisibleSprites();
        }

        #endregion

        #region Private

        /// <summary>
        /// Only worlds marked changed are processed. Each of their clouds still checks all of its
        /// related worlds, so a cloud shared with a visible world stays shown.
        /// </summary>
        private void UpdateWorldClouds()
        {
            this.changed = false;
            // just in case, set min and max in correct order to swap them if user set incorrect
            MathUtils.Order(ref moveOutDelayMin, ref moveOutDelayMax);
            MathUtils.Order(ref moveOutDurationMin, ref moveOutDurationMax);
            for(int w=0, wCnt=this.worlds.Length; w<wCnt; ++w)
            {
                World world = this.worlds[w];

                if(world.changed)
                {
                    world.changed = false;
                    BetterList<Cloud> c = world.relatedClouds;
                    for(int i=0, cnt=c.size; i<cnt; ++i)
                    {
                        Cloud cloud = c.buffer[i];
                        bool displayShould = cloud.ShouldShowForAnyRelatedWorld();
                        UpdatedCloud(cloud, displayShould, world.animateChange);
                    }
                }
            }
        }

        /// <summary>
        /// Returns early if the cloud is already in the target steady state, or is already
        /// animating toward it when this change is animated. A non-animated change during an
        /// animation continues and snaps the cloud to its end state.
        /// </summary>
        private void UpdatedCloud(Cloud cloud, bool show, bool animated)
        {
            CloudState state = cloud.state;
            if(show)
            {
                if(state == CloudState.Showed
                   || (animated && state == CloudState.Showing))
                {
                    return;
                }
            }
            else
            {
                if(state == CloudState.Hiden
                   || (animated && state == CloudState.Hiding))
                {
                    return;
                }
            }
            
            // Stops any running sequence so two sequences never write the same cloud's position
            // and alpha.
            cloud.action.CancelAction();
            
            // If cloud is animated, initialized its state to play animation
            if(animated && state != CloudState.Uninitialized)
            {
                // The animation starts from the current position and alpha, so reversing halfway
                // continues from where the cloud is.
                Vector2 startPosition = cloud.position;
                Vector2 endPosition;
                float startAlpha = cloud.alpha;
                float endAlpha;
                
                if(show)
                {
                    endPosition = cloud.onScreenPosition;
                    endAlpha = 1f;
                    cloud.state = CloudState.Showing;
                }
                else
                {
                    endPosition = cloud.offScreenPosition;
                    endAlpha = 0f;
                    cloud.state = CloudState.Hiding;
                }
                float delay = Random.Range(moveOutDelayMin, moveOutDelayMax);
                float duration = Random.Range(moveOutDurationMin, moveOutDurationMax);
                
                // The sequence waits a random delay and then tweens t from 0 to 1. A final call
                // sets the exact end values and state and, when hiding, returns the sprite to the
                // pool.
                Sequence sequence = Sequence.Give(
                    Wait.Give(delay),
                    UpdateValue.Give(0f, 1f, duration,
                                     (t) =>
                                     {
                                         // Showing eases out and hiding eases in; alpha changes
                                         // linearly with t.
                                         cloud.position = Vector2.Lerp(startPosition, endPosition, (show ? MathUtils.EaseOut(t) : MathUtils.EaseIn(t)));
                                         cloud.alpha = Mathf.Lerp(startAlpha, endAlpha, t);
                                         cloud.UpdateSprite();
                                     }, false),
                    Call.Give(delegate
                              {
                                  cloud.position = endPosition;
                                  cloud.alpha = endAlpha;
                                  cloud.UpdateSprite();
                                  cloud.state = show ? CloudState.Showed : CloudState.Hiden;
                                  cloud.action.Cleanup();
                                  
                                  if(!show)
                                  {
                                      ReleaseCloudSprite(cloud);
                                  }
                              })
                    );
                cloud.action.StartAction(sequence);
            }
            else
            {
                // Snaps the cloud straight to its end state. A hidden cloud gives up its sprite at
                // once.
                if(show)
                {
                    cloud.position = cloud.onScreenPosition;
                    cloud.state = CloudState.Showed;
                    cloud.alpha = 1f;
                }
                else
                {
                    cloud.position = cloud.offScreenPosition;
                    cloud.state = CloudState.Hiden;
                    cloud.alpha = 0f;
                    ReleaseCloudSprite(cloud);
                }
                cloud.UpdateSprite();
            }
        }

        /// <summary>
        /// Builds the panel's clip rectangle in this manager's space and compares each cloud's
        /// bounds with it, only along the scroll axis. Clouds that should be visible get a pooled
        /// sprite, and the others release theirs.
        /// </summary>
        private void UpdateVisibleSprites()
        {
            if(scrollView == null) {return;}
            
            UIPanel panel = scrollView.panel;
            if(panel == null) {return;}
            
            bool movesVertically = scrollView.canMoveVertically;
            
            Vector4 rect = panel.finalClipRegion;
            Transform panelTransform = panel.transform;
            // in panels local space rect.xy is rect center
            Vector2 rectPoint = new Vector2(rect.x, rect.y);
            Vector2 rectSize = new Vector2(rect.z, rect.w);
            // lets create local space bounds:
            Vector2 boundsMin = rectPoint - rectSize * 0.5f;
            Vector2 boundsMax = boundsMin + rectSize;
            
            // transform bounds to our space
            boundsMin = panelTransform.TransformPoint(boundsMin);
            boundsMax = panelTransform.TransformPoint(boundsMax);
            boundsMin = myTransform.InverseTransformPoint(boundsMin);
            boundsMax = myTransform.InverseTransformPoint(boundsMax);
            
            // swap min<=>max
            if(boundsMin.x > boundsMax.x)
            {
                float sw = boundsMin.x;
                boundsMin.x = boundsMax.x;
                boundsMax.x = sw;
            }
            if(boundsMin.y > boundsMax.y)
            {
                float sw = boundsMin.y;
                boundsMin.y = boundsMax.y;
                boundsMax.y = sw;
            }
            
            bool anyChanged = false;
            for(int i=0, cnt=clouds.Length; i<cnt; ++i)
            {
                Cloud cloud = clouds[i];
                // A Hiden cloud never gets a sprite. Clouds in any other state, including
                // Uninitialized, do when they overlap the clip rectangle; an Uninitialized cloud's
                // alpha is still 0 at that point.
                bool shouldBeVisible = cloud.state != CloudState.Hiden && (movesVertically ?
                                                                           (cloud.bounds.max.y >= boundsMin.y && cloud.bounds.min.y <= boundsMax.y)
                                                                           :
                                                                           (cloud.bounds.max.x >= boundsMin.x && cloud.bounds.min.x <= boundsMax.x));
                bool isVisible = cloud.sprite != null;
                if(shouldBeVisible == isVisible) {continue;}
                
                // state changed
                if(shouldBeVisible) {
                    anyChanged = true;
                    AssignCloudSprite(i);
                } else {
                    ReleaseCloudSprite(i);
                }
            }
            
            // The panel is refreshed only when sprites are added; releases do not trigger a
            // refresh.
            if(anyChanged)
            {
                panel.Refresh();
            }
        }

        /// <summary>
        /// Takes a pooled object under this manager and configures its atlas, sprite, size, depth,
        /// flip and collider from the cloud's description. UpdateSprite then applies the cloud's
        /// current position and alpha.
        /// </summary>
        private void AssignCloudSprite(int cloudIndex)
        {
            Cloud cloud = clouds[cloudIndex];

            CloudDescription description = cloudsDescriptions[cloudIndex];

            CloudColliderDescription colliderDescription = colliderDescriptionsBySpriteName[description.spriteName];

            GameObject spriteGO = pool.GetInstance(spriteGOPrefab, myTransform);

            UISprite sprite = spriteGO.GetComponent<UISprite>();
            BoxCollider collider = spriteGO.GetComponent<BoxCollider>();
            Transform spriteTransform = spriteGO.transform;

            cloud.sprite = sprite;
            cloud.spriteGO = spriteGO;
            cloud.spriteTransform = spriteTransform;

            sprite.atlas = cloudsSpriteAtlas;
            sprite.spriteName = description.spriteName;
            sprite.width = description.spriteWidth;
            sprite.height = description.spriteHeight;
            sprite.depth = cloud.depth;

            spriteTransform.localScale = (description.flipped ? SCALE_FLIPPED : SCALE_NORMAL);

            collider.center = colliderDescription.offset;
            collider.size = colliderDescription.size;

            cloud.UpdateSprite();
            sprite.SetDirty();
        }

        private void ReleaseCloudSprite(int cloudIndex)
        {
            ReleaseCloudSprite(clouds[cloudIndex]);
        }

        /// <summary>
        /// References are cleared before the object is returned, so a second call, or a call on a
        /// cloud with no sprite, returns nothing to the pool.
        /// </summary>
        private void ReleaseCloudSprite(Cloud cloud)
        {
            GameObject go = cloud.spriteGO;
            cloud.sprite = null;
            cloud.spriteGO = null;
            cloud.spriteTransform = null;

            if(spriteGOPrefab && go)
            {
                pool.ReturnInstance(spriteGOPrefab, go, myTransform);
            }
        }

        /// <summary>
        /// Throws if worlds is still null, that is, before AssignCloudsToWorlds.
        /// </summary>
        private bool IsWorldIndexValid(int worldIndex)
        {
            return worldIndex >= 0 && worldIndex < worlds.Length;
        }

        /// <summary>
        /// myTransform doubles as the run-once guard. The template is a live object under this
        /// manager, and pooled copies inherit its components.
        /// </summary>
        private void InitializeInternals()
        {
            if(myTransform) return;

            myTransform = transform;
            spriteGOPrefab = new GameObject("cloud"
                                            ,typeof(UISprite)
                                            ,typeof(BoxCollider)
                                            ,typeof(Rigidbody)
                                            ,typeof(UIDragScrollView)
                                            );
            // Passing false keeps the template's local transform instead of its world position.
            spriteGOPrefab.transform.transform.SetParent(myTransform, false);
            NGUITools.SetLayer(this.spriteGOPrefab, gameObject.layer);

            // The body is kinematic and has no gravity, so physics never moves the clouds.
            // UIDragScrollView on the same object passes drags on a cloud to the scroll view.
            Rigidbody rb = this.spriteGOPrefab.GetComponent<Rigidbody>();
            rb.useGravity = false;
            rb.isKinematic = true;
            
            InitializePool();
        }
        /// <summary>
        /// Reuses a GameObjectPool already on this object if there is one, otherwise adds one.
        /// </summary>
        private void InitializePool()
        {
            if(pool != null) return;

            pool = gameObject.GetComponent<GameObjectPool>();
            if(pool == null)
            {
                pool = gameObject.AddComponent<GameObjectPool>();
            }
            pool.PreparePoolForPrefab(spriteGOPrefab, this.initialPoolSize, transform);
        }

        /// <summary>
        /// Builds the clouds only once, so later edits to cloudsDescriptions are not picked up.
        /// scrollView must be assigned by this point.
        /// </summary>
        private void InitializeClouds()
        {
            if(clouds != null) return;

            int cloudsCount = cloudsDescriptions.Count;
            clouds = new Cloud[cloudsCount];
            
            float min = moveOutDistanceMin;
            float max = moveOutDistanceMax;
            min = Mathf.Abs(min);
            max = Mathf.Abs(max);
            MathUtils.Order(ref min, ref max);

            bool scrollMoveVertically = scrollView.canMoveVertically;
            
            for(int i=0; i<cloudsCount; ++i)
            {
                Cloud cloud = new Cloud();
                CloudDescription cloudDescription = cloudsDescriptions[i];
                
                Vector2 pos = cloudDescription.position;
                int width = cloudDescription.spriteWidth;
                int height = cloudDescription.spriteHeight;
                float clipMoveDistance = Random.Range(min, max);
                // A cloud left of x = 0 moves further left and any other cloud moves right, along
                // the axis the view does not scroll. Example: position (-50, 300), distance 100,
                // vertical scrolling gives an off-screen position of (-150, 300).
                if(pos.x < 0f)
                {
                    clipMoveDistance = -clipMoveDistance;
                }
                
                cloud.onScreenPosition = pos;
                
                cloud.offScreenPosition = pos + (scrollMoveVertically
                                                 ? new Vector2(clipMoveDistance, 0f)
                                                 : new Vector2(0f, clipMoveDistance));
                cloud.position = pos;
                // The bounds are centred on the on-screen position and sized to the sprite, with
                // zero depth.
                cloud.bounds = new Bounds(new Vector3(pos.x, pos.y),
                                          new Vector3(width, height));
                clouds[i] = cloud;
            }
            
        }
        
        /// <summary>
        /// When two descriptions share a sprite name, the later one wins.
        /// </summary>
        private void InitializeColliders()
        {
            if(colliderDescriptionsBySpriteName != null) return;
            
            colliderDescriptionsBySpriteName = new Dictionary<string, CloudColliderDescription>();

            for(int i=0, cnt=colliderDescriptions.Count; i<cnt; ++i)
            {
                CloudColliderDescription desc = colliderDescriptions[i];
                colliderDescriptionsBySpriteName[desc.spriteName] = desc;
            }
        }
        
        /// <summary>
        /// Inspector data for one cloud. The position is in this manager's local space, and the
        /// width and height set both the sprite size and the cloud's bounds.
        /// </summary>
        [System.Serializable]
        public struct CloudDescription
        {
            public Vector2 position;
            public int spriteWidth;
            public int spriteHeight;
            public string spriteName;
            public bool flipped;
        }

        /// <summary>
        /// offset and size go straight into the BoxCollider's center and size.
        /// </summary>
        [System.Serializable]
        public struct CloudColliderDescription
        {
            public Vector2 offset;
            public Vector2 size;
            public string spriteName;
        }

        private enum CloudState
        {
            Uninitialized,
            Showed,
            Showing,
            Hiden,
            Hiding
        }
        /// <summary>
        /// Run-time state of one cloud. The sprite fields are set only while the cloud holds a
        /// pooled object.
        /// </summary>
        private class Cloud
        {
            public Bounds bounds;
            public Vector2 onScreenPosition;
            public Vector2 offScreenPosition;
            public Vector2 position;
            public float alpha;
            public int depth;
            public CloudState state = CloudState.Uninitialized;
            public BetterList<World> relatedWorlds = new BetterList<World>();
            public ActionHolder action;

            public GameObject spriteGO;
            public Transform spriteTransform;
            public UISprite sprite;

            /// <summary>
            /// Is cloud should show cloud if any related world says so
            /// </summary>
            /// <returns>
            /// Should cloud be visible (if any world requires than yes)
            /// </returns>
            public bool ShouldShowForAnyRelatedWorld()
            {
                World[] worlds = this.relatedWorlds.buffer;
                for(int i=0, cnt=relatedWorlds.size; i<cnt; ++i)
                {
                    if(worlds[i].show)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Does nothing for a part that has no sprite, so it can be called while the sprite is
            /// released.
            /// </summary>
            public void UpdateSprite()
            {
                if(spriteTransform)
                {
                    spriteTransform.localPosition = position;
                }
                if(sprite)
                {
                    sprite.alpha = alpha;
                }
            }

            public void Cleanup()
            {
                action.CancelAction();
                relatedWorlds = null;
                spriteGO = null;
                spriteTransform = null;
                sprite = null;
            }
        }
        /// <summary>
        /// show is the requested visibility, changed marks a pending update, and animateChange
        /// records whether the latest change should animate.
        /// </summary>
        private class World
        {
            public Bounds relatedCloudsBound;
            public bool show = false;
            public bool changed = false;
            public bool animateChange = false;
            public BetterList<Cloud> relatedClouds = new BetterList<Cloud>();
        }

        #endregion
    }

}
