/*
 * Shows a long list from an IScrollListItemSource in a scroll view while keeping only the items
 * near the visible clip region in the scene. The panel's clip region gives the visible index
 * range. RebuildList asks the source to Show items that come into that range and to Hide items
 * that leave it. The shown items sit in availableItems, a window of slots for consecutive list
 * indices starting at firstAvailableItemIndex. The source calls OnItemAdded and OnItemRemoved,
 * which animate items in, out and into new positions and then schedule a rebuild for the next
 * Update. An invisible filler widget is sized to cover every item, so the scroll view has bounds
 * and can be dragged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace Garravel
{
 //--------------------------------Classes----------------------------------
 [RequireComponent(typeof(UIScrollView))]
 public class UIScrollList : MonoBehaviour, IScrollListItemSourceObserver
 {
  //--------------------------CLASS CONSTANTS--------------------------------
  private const float MIN_CELL_SIZE = 1.435e-42f;
  private const float HIDEN_ALPHA = 0f;
  private const float SHOWED_ALPHA = 1f;
  private const float MOVE_DURATION = 0.3f;
  private const float SHOW_DURATION = 0.4f;
  private const float HIDE_DURATION = 0.2f;
  private const float MIN_MOVE_DURATION = 0.01f;

  /// <summary>
  /// Items are shrunk to this scale rather than zero while hidden or appearing.
  /// </summary>
  private static readonly Vector3 HIDEN_SCALE = Vector3.one * 0.01f;
  private static readonly Vector3 SHOWED_SCALE = Vector3.one;

  //--------------------------PUBLIC PROPERTIES-------------------------------
  public IScrollListItemSource ItemSource
  {
   get { return itemSource; }
   // The order matters: unregister and CleanList while the old source is still assigned, so its
   // items are handed back to it, then rebuild and register with the new one.
   set
   {
    if (itemSource != value)
    {
     UnregisterItemSource();
     CleanList();
     itemSource = value;
     RebuildList();
     RegisterItemSource();
    }
   }
  }
  //--------------------------PUBLIC FIELDS----------------------------------
  public float cellHeight;
  public bool horizontalLayout = false;
  //--------------------------PRIVATE PROPERTIES------------------------------
  private int lastVisibleItemIndex { get { return firstVisibleItemIndex + visibleItemsCount - 1; } }
  /// <summary>
  /// When the window is empty this is firstAvailableItemIndex - 1, so loops from first to last run
  /// zero times.
  /// </summary>
  private int lastAvailableItemIndex { get { return firstAvailableItemIndex + availableItems.Count - 1; } }
  private bool hasItemSource { get { return (itemSource != null); } }
  /// <summary>
  /// filler is only created in Awake, so this stays false until Awake has run.
  /// </summary>
  private bool isReadyToWork
  {
   get
   {
    return (panel != null
      && scrollView != null
      && filler != null);
   }
  }
  //--------------------------PRIVATE FIELDS----------------------------------
  private Transform myTransform;
  private UIPanel panel;
  private UIScrollView scrollView;

  private IScrollListItemSource itemSource;
  private UIWidget filler;

  private Vector2 cellOffset;
  private Vector2 clipCenter;
  private Vector2 clipSize;
  private Vector2 startOffset;

  private int visibleItemsCount = 0;
  private int firstVisibleItemIndex = 0;
  private int firstAvailableItemIndex = 0;

  /// <summary>
  /// Window of slots for consecutive list indices from firstAvailableItemIndex; a slot whose itemGO
  /// is null is reserved but empty.
  /// </summary>
  private readonly List<ListItem> availableItems = new List<ListItem>();
  /// <summary>
  /// Items that are playing their hide animation after removal; they are handed back to the source
  /// only when the animation ends or is cancelled.
  /// </summary>
  private readonly List<GameObject> removingItems = new List<GameObject>();
  /// <summary>
  /// Recycled ListItem slot objects, reused by GetListItem.
  /// </summary>
  private readonly List<ListItem> listItemPool = new List<ListItem>();

  private bool started = false;
  private bool registeredInItemSource = false;
  private bool dragged = false;
  private bool rebuildListOnNextUpdate = false;
  /// <summary>
  /// Set after a scroll momentum step or a clip change, so the visible range is checked again on
  /// the next frame.
  /// </summary>
  private bool checkVisibilityAndRebuildOnNextUpdate = false;
  //--------------------------PUBLIC METHODS----------------------------------
  public void ConfigurationChanged()
  {
   // Recomputes the cell offset and start offset first, so the rebuild and the position fix in
   // FinalizeAnimations use the new layout.
   CacheSetup();
   FinalizeAnimations();
  }
  //---------------------------
  // update config at run-time
  public void FinalizeAnimations()
  {
   if (!isReadyToWork || !hasItemSource || !enabled)
   {
    return;
   }

   if (!started || !hasItemSource)
   {
    return;
   }

   // Stops running tweens and restores scale, alpha and rotation on every item in the window.
   for (int i = 0, cnt = availableItems.Count; i < cnt; i++)
   {
    var listItem = availableItems[i];
    var item = listItem.itemGO;
    if (item != null)
    {
     CancelItemAnimations(item);
    }
   }

   // Items that are still fading out are handed back at once instead of waiting for their hide
   // callback.
   for (int i = 0, cnt = removingItems.Count; i < cnt; i++)
   {
    var item = removingItems[i];
    CancelItemAnimations(item);
    itemSource.Hide(item);
   }
   removingItems.Clear();

   RebuildList();
   // Snaps every item to its final place, because the cancelled movement tweens left them partway.
   FixItemPositions();
  }
  //---------------------------
  private void FixItemPositions()
  {
   for (int i = 0, cnt = availableItems.Count; i < cnt; i++)
   {
    var itemIndex = firstAvailableItemIndex + i;
    var listItem = availableItems[i];
    GameObject item = listItem.itemGO;

    if (item != null)
    {
     Transform itemT = item.transform;
     itemT.localPosition = GetItemPosition(itemIndex);
    }
   }
  }
  //---------------------------
  public void Reload()
  {
   // Does nothing before Awake, without a source, or while disabled; OnEnable and Start rebuild in
   // those cases.
   if (!isReadyToWork || !hasItemSource || !enabled)
   {
    return;
   }
   UpdateVisibleArea();
   CacheSetup();
   // Every item goes back to the source, and the window restarts at index 0 before it is filled
   // again for the current clip region.
   CleanList();
   RebuildList();
  }
    //--------------------------Обработка событий от источника данных-----------
  public void OnItemAdded(int index)
  {
   // The filler is resized even when the new item lies outside the window, so the scroll bounds
   // always match the source Count.
   UpdateFillerSize();
   // An insert more than one past the window's end shifts no item that is shown, so nothing needs
   // animating.
   if (index > lastAvailableItemIndex + 1 && availableItems.Count > 0)
   {
    return;
   }
   if (!started)
   {
    // возможно события начнут вызываться раньше чем отработает Awake
    return;
   }
   if (availableItems.Count > 0)
   {
    // An insert before the window shifts every shown index up by one. The window then fetches the
    // source item that now sits at its first index. For example, with the window at 5..9 and an
    // insert at 2, insertIndex is 5 and the item shown is the one that was at 4.
    var insertIndex = Math.Max(firstAvailableItemIndex, index);
    var item = ItemSource.Show(insertIndex);
    var listItem = InsertAvailableItem(insertIndex, item);
    if (insertIndex == index)
    {
     SetupItem(item, insertIndex);
     AniamteItemShow(item, insertIndex, ScheduleRebuildList);
    }
    else
    {
     // Such an item starts one cell earlier, where it was before the shift, and slides into its
     // new cell instead of popping in.
     SetupItem(item, insertIndex - 1);
     AnimateItemMovement(listItem, insertIndex, GetItemPosition(insertIndex), ScheduleRebuildList);
    }
    // The slots after the insert now stand for index + 1, so each is tweened one cell on.
    UpdateAvailableItemsPosition(insertIndex + 1, lastAvailableItemIndex);
   }
   else
   {
    var item = itemSource.Show(index);
    InsertAvailableItem(index, item);
    SetupItem(item, index);
    AniamteItemShow(item, index, ScheduleRebuildList);
   }
  }
  //---------------------------
  public void OnItemRemoved(int index)
  {
   UpdateFillerSize();
   // A removal after the window, or while no item is shown, changes nothing on screen.
   if (index > lastAvailableItemIndex || availableItems.Count < 1)
   {
    return;
   }
   if (!started)
   {
    // возможно события начнут вызываться раньше чем отработает Awake
    return;
   }
   if (index >= firstAvailableItemIndex)
   {
    // The slot is removed from the window, so the slots after it now stand for one index lower;
    // the GameObject stays alive until its hide animation ends.
    var item = RemoveAvailableItem(index);
    if (item != null)
    {
     removingItems.Add(item);
     AnimateItemHide(item, delegate
                           {
                            removingItems.Remove(item);
                            itemSource.Hide(item);
                            ScheduleRebuildList();
                           });
    }
    ScheduleRebuildList();
   }
   else
   {
    // The removed item lay before the window, so each shown item moves down one index with no
    // change to the slots.
    firstAvailableItemIndex -= 1;
    ScheduleRebuildList();
   }
   // add new item to list end
   int newIndex = lastAvailableItemIndex + 1;
   if (newIndex < itemSource.Count)
   {
    var item = itemSource.Show(newIndex);
    SetAvailableItem(newIndex, item);
    // The new item starts one cell further on and slides back into place with the movement pass
    // below.
    SetupItem(item, newIndex + 1);
   }

   // Tweens every shown item to the cell for its current index, which covers all the items that
   // shifted.
   UpdateAvailableItemsPosition(firstAvailableItemIndex, lastAvailableItemIndex);
  }
  //---------------------------
  private void UpdateAvailableItemsPosition(int begin, int end)
  {
   for (int currentIndex = begin; currentIndex <= end; ++currentIndex)
   {
    // Converts a list index to a slot position; begin and end must lie inside the window or the
    // list indexer throws.
    var i = currentIndex - firstAvailableItemIndex;
    var listItem = availableItems[i];
    AnimateItemMovement(listItem, currentIndex, GetItemPosition(currentIndex), ScheduleRebuildList);
   }
  }
  //--------------------------PRIVATE METHODS---------------------------------
  protected void Awake()
  {
   myTransform = GetComponent<Transform>();
   panel = GetComponent<UIPanel>();
   scrollView = GetComponent<UIScrollView>();
   if (panel == null)
   {
    throw new NullReferenceException("Missing UIPanel component.");
   }
   if (scrollView == null)
   {
    throw new NullReferenceException("Missing UIScrollView component.");
   }
   // The collider and drag component on the filler let a drag on empty space move the scroll view,
   // and its widget size gives the scroll view its bounds.
   GameObject fillerGO = new GameObject("filler", typeof (BoxCollider), typeof (UIWidget), typeof(UIDragScrollView));
   Transform fillerT = fillerGO.transform;
   filler = fillerGO.GetComponent<UIWidget>();
   filler.autoResizeBoxCollider = true;
   fillerT.SetParentWithoutLoosingLocalTransforms(this.transform);
   CacheSetup();
  }

  protected void OnDestroy()
  {
   // Going through the setter unregisters from the source and hands every shown item back to it.
   ItemSource = null;
  }

  protected void Start()
  {
   started = true;
   if (!hasItemSource) // в инспекторе могли и не указать источник данных, тогда ищем его в других компонентах
   {
    // Assigning here already rebuilds, because started was set just above.
    ItemSource = FindItemSource();
   }
   UpdateVisibleArea();
   CacheSetup();
   RebuildList();
  }

  protected void Update()
  {
   // During a drag or while a rebuild is pending the visible range is checked every frame.
   // Otherwise the clip region is polled and the work is done only when it has moved or changed
   // size.
   if (dragged || rebuildListOnNextUpdate || checkVisibilityAndRebuildOnNextUpdate)
   {
    checkVisibilityAndRebuildOnNextUpdate = false;
    CheckAndUpdateVisibleItems();
   }
   else
   {
    Vector4 clipRegion = panel.finalClipRegion;
    Vector2 _clipCenter = new Vector2(clipRegion.x, clipRegion.y);
    Vector2 _clipSize = new Vector2(clipRegion.z, clipRegion.w);
    if ((_clipCenter - clipCenter).sqrMagnitude > MIN_CELL_SIZE ||
        (_clipSize - clipSize).sqrMagnitude > MIN_CELL_SIZE)
    {
     OnPanelPositionOrSizeChanged();
    }
   }
  }

  protected void OnEnable()
  {
   // On the first enable Start has not run yet and does this setup itself. On later enables the
   // list was emptied by OnDisable and must be filled again.
   if (started)
   {
    CacheSetup();
    UpdateVisibleArea();
    RebuildList();
   }
   if (scrollView)
   {
    scrollView.onDragStarted += OnDragStarted;
    scrollView.onDragFinished += OnDragFinished;
    scrollView.onMomentumMove += OnScrollViewMove;
   }
  }

  protected void OnDisable()
  {
   // Every item goes back to the source while disabled, so OnEnable must rebuild.
   CleanList();
   if (scrollView)
   {
    scrollView.onDragStarted -= OnDragStarted;
    scrollView.onDragFinished -= OnDragFinished;
    scrollView.onMomentumMove -= OnScrollViewMove;
   }
   dragged = false;
  }

  private void OnDragStarted()
  {
   dragged = true;
  }

  private void OnDragFinished()
  {
   dragged = false;
   // RestrictPosition does nothing while dragged is true, so the flag is cleared first.
   RestrictPosition();
  }

  private void OnScrollViewMove()
  {
   CheckAndUpdateVisibleItems();
   // The check runs now and again on the next frame, so any change left after this move is still
   // caught.
   checkVisibilityAndRebuildOnNextUpdate = true;
  }

  private void OnPanelPositionOrSizeChanged()
  {
   CheckAndUpdateVisibleItems();
   checkVisibilityAndRebuildOnNextUpdate = true;
  }
  //---------------------------
  private void CacheSetup()
  {
   if (!isReadyToWork)
   {
    return;
   }

   if (horizontalLayout)
   {
    // Each index moves one cell right in a horizontal list and one cell down in a vertical one.
    cellOffset = new Vector2(cellHeight, 0f);    
   }
   else
   {
    cellOffset = new Vector2(0f, -cellHeight);
   }
   UpdateStartOffset();
  }
  //---------------------------
  private void ScheduleRebuildList()
  {
   rebuildListOnNextUpdate = true;
  }
  //---------------------------
  private void RebuildList()
  {
   rebuildListOnNextUpdate = false;
   // Clearing the flag first means a callback during this pass can schedule a new rebuild.
   if (!started || !hasItemSource)
   {
    return;
   }
   int totalCount = itemSource.Count;
   bool needRestrictPosition = false;

   // Освобождаем ячейки вне видимой области
   for (int i = 0, cnt = availableItems.Count; i < cnt; i++)
   {
    var itemIndex = firstAvailableItemIndex + i;

    // First pass: slots outside the visible range give their item back to the source, but slots
    // that are still tweening keep it until the movement ends.
    if (itemIndex >= firstVisibleItemIndex && itemIndex <= lastVisibleItemIndex)
    {
     continue;
    }
    var listItem = availableItems[i];
    if (listItem.duringMovement)
    {
     continue;
    }
    var item = listItem.itemGO;
    if (item != null)
    {
     listItem.itemGO = null;
     listItem.duringMovement = false;
     itemSource.Hide(item);

     needRestrictPosition = true;
    }
   }

   // Заполняем свободные ячейки в видимой области
   for (int itemIndex = firstVisibleItemIndex; itemIndex <= lastVisibleItemIndex; itemIndex++)
   {
    // Second pass: shows every valid visible index that has no item, growing the window as needed;
    // negative indices are skipped here because GetAvailableItem throws on them.
    if (itemIndex < 0 || itemIndex >= totalCount)
    {
     continue;
    }

    ListItem listItem = GetAvailableItem(itemIndex);
    if (listItem == null || listItem.itemGO == null)
    {
     var item = itemSource.Show(itemIndex);
     SetAvailableItem(itemIndex, item);
     SetupItem(item, itemIndex);

     needRestrictPosition = true;
    }
   }

   // Корректируем позицию
   if (needRestrictPosition)
   {
    // Drops the empty slots that the first pass may have left at the window's edges, then
    // refreshes the scroll bounds.
    TrimAvailableItems();
    RestrictPosition();
   }
  }
  //---------------------------
  private void SetupItem(GameObject itemGO, int index)
  {
   Transform itemT = itemGO.transform;
   itemT.name = index.ToString();
   // Passing false keeps the item's local transform, so the position set next is relative to this
   // list.
   itemT.SetParent(myTransform, false);
   itemT.localPosition = GetItemPosition(index);
   itemGO.SetActive(true);
  }
  //---------------------------
  private void CleanList()
  {
   if (!hasItemSource)
   {
    return;
   }
   // clean available items
   for (int i = 0, cnt = availableItems.Count; i < cnt; i++)
   {
    var listItem = availableItems[i];
    var item = listItem.itemGO;
    CancelItemAnimations(item);
    itemSource.Hide(item);
    ReturnListItem(listItem);
   }
   // clean removing items
   for (int i = 0, cnt = removingItems.Count; i < cnt; i++)
   {
    var item = removingItems[i];
    CancelItemAnimations(item);
    itemSource.Hide(item);
   }

   // The window is reset to start at 0, the same state TrimAvailableItems leaves when it removes
   // every slot.
   firstAvailableItemIndex = 0;
   availableItems.Clear();
   removingItems.Clear();
  }
  //---------------------------
  private IScrollListItemSource FindItemSource()
  {
   // Returns the first component on this GameObject that implements the source interface, or null
   // if none does.
   Component[] comps = GetComponents<Component>();
   for (int i = 0, cnt = comps.Length; i < cnt; i++)
   {
    var source = comps[i] as IScrollListItemSource;
    if (source != null)
    {
     return source;
    }
   }
   return null;
  }
  //---------------------------
  private Vector2 GetItemPosition(int index)
  {
   // For example, in a vertical list with cellHeight 100 and startOffset (0, 250), index 3 sits at
   // (0, -50).
   Vector2 pos = cellOffset*index;
   return startOffset + pos;
  }
  //---------------------------
  private void UpdateFillerSize()
  {
   if (!started || !hasItemSource)
   {
    return;
   }
   var itemCount = itemSource.Count;
   var firstItemPos = GetItemPosition(0);
   // With an empty source, Math.Max keeps both ends at index 0, so the filler is one cell long.
   var lastItemPos = GetItemPosition(Math.Max(0, itemCount - 1));

   Vector2 center = (firstItemPos + lastItemPos) / 2f;
   // The distance between the first and last item centres plus one cell covers the whole list
   // along the scroll axis; across it the filler matches the clip size.
   Vector2 size = MathUtils.Abs(lastItemPos - firstItemPos);
   if (horizontalLayout)
   {
    size.x += cellHeight;
    size.y = clipSize.y;
   }
   else
   {
    size.x = clipSize.x;
    size.y += cellHeight;
   }
   filler.width = Mathf.RoundToInt(size.x);
   filler.height = Mathf.RoundToInt(size.y);

   filler.transform.localPosition = center;

   RestrictPosition();
  }
  //---------------------------
  private void UpdateStartOffset()
  {
   if (horizontalLayout)
   {
    // For example, with cellHeight 100 and a clip width of 400, item 0 is placed at x = -150.
    startOffset = new Vector2(Mathf.Round((cellHeight - clipSize.x)*0.5f), 0f);
   }
   else
   {
    // For example, with cellHeight 100 and a clip height of 400, item 0 is placed at y = 250.
    startOffset = new Vector2(0f, Mathf.Round((cellHeight + clipSize.y)*0.5f));
   }
  }
  //---------------------------
  private void CheckAndUpdateVisibleItems()
  {
   int _firstVisibleItemIndex = firstVisibleItemIndex;
   int _lastVisibleItemIndex = lastVisibleItemIndex;
   UpdateVisibleArea();
   // A rebuild that is already pending is run here even when the visible range did not change.
   if (_firstVisibleItemIndex != firstVisibleItemIndex ||
       _lastVisibleItemIndex != lastVisibleItemIndex || rebuildListOnNextUpdate)
   {
    RebuildList();
   }
  }
  //---------------------------
  private void UpdateVisibleArea()
  {
   if (!isReadyToWork)
   {
    return;
   }
   Vector4 clipRegion = panel.finalClipRegion;
   clipCenter = new Vector2(clipRegion.x, clipRegion.y);
   clipSize = new Vector2(clipRegion.z, clipRegion.w);
   UpdateStartOffset();
   float center;
   float size;
   if (horizontalLayout)
   {
    center = clipCenter.x;
    size = clipSize.x;
   }
   else
   {
    // The y axis is negated because items run downwards in a vertical list.
    center = -clipCenter.y + cellHeight;
    size = clipSize.y;
   }
   if (cellHeight > MIN_CELL_SIZE)
   {
    // For example, in a vertical list with cellHeight 100, a clip centre y of -250 and a clip
    // height of 400: center is 350, the first index is ceil(3.5) - 1 = 3, and the count is 4 + 1 =
    // 5, giving items 3 to 7.
    firstVisibleItemIndex = Mathf.CeilToInt(center/cellHeight) - 1;
    visibleItemsCount = Math.Max(1, Mathf.CeilToInt(size/cellHeight)) + 1; //берем с запасом
   }
   else
   {
    // A cell size this small is not used for division, and only index 0 is treated as visible.
    firstVisibleItemIndex = 0;
    visibleItemsCount = 1;
   }
   UpdateFillerSize();
  }
  //---------------------------
  private void RegisterItemSource()
  {
   if (registeredInItemSource || itemSource == null)
   {
    return;
   }
   // The flag stops the list from registering twice with the same source.
   registeredInItemSource = true;
   itemSource.RegisterObserver(this);
  }
  //---------------------------
  private void UnregisterItemSource()
  {
   if (!registeredInItemSource || itemSource == null)
   {
    return;
   }
   registeredInItemSource = false;
   itemSource.UnregisterObserver(this);
  }
  //---------------------------
  private void AnimateItemMovement(ListItem listItem, int index, Vector2 position, EventDelegate.Callback onCompleted)
  {
   if (!started)
   {
    return;
   }
   var item = listItem.itemGO;
   if (item == null)
   {
    return;
   }
   Transform itemT = item.transform;
   float duration = MOVE_DURATION;
   var tweenPos = item.GetComponent<TweenPosition>();
   if (tweenPos != null)
   {
    // Callbacks left from an earlier movement are dropped, so only the new onCompleted runs.
    tweenPos.onFinished.Clear();
    if (tweenPos.enabled)
    {
     // A movement that is still running only gets the time it has left. For example, at
     // tweenFactor 0.6 the new duration is 0.3 * 0.4 = 0.12 seconds.
     duration = MOVE_DURATION*(1f - tweenPos.tweenFactor);
    }
   }
   if (duration >= MIN_MOVE_DURATION)
   {
    // While this flag is set, RebuildList keeps the item even when it is outside the visible
    // range.
    listItem.duringMovement = true;
    if (onCompleted != null)
    {
     // The callback runs once now and again when the tween ends, so a rebuild is scheduled both
     // times.
     onCompleted();
    }
    var move = TweenPosition.Begin(item, duration, position, false);
    move.method = UITweener.Method.Linear;
    // The trailing true makes this callback run once.
    EventDelegate.Add(move.onFinished, delegate
                                       {
                                        listItem.duringMovement = false;
                                        if (onCompleted != null)
                                        {
                                         onCompleted();
                                        }
                                       }, true);
   }
   else
   {
    // Moves shorter than MIN_MOVE_DURATION snap at once and complete at once.
    if (tweenPos != null)
    {
     tweenPos.enabled = false;
    }
    listItem.duringMovement = false;
    itemT.localPosition = position;
    if (onCompleted != null)
    {
     onCompleted();
    }
   }
  }
  //---------------------------
  private void AniamteItemShow(GameObject item, int index, EventDelegate.Callback onCompleted)
  {
   Transform itemT = item.transform;
   itemT.localPosition = GetItemPosition(index);

   // The item starts almost invisible at its final cell and grows and fades in over SHOW_DURATION.
   itemT.localScale = HIDEN_SCALE;
   item.SetUIAlpha(HIDEN_ALPHA);

   TweenScale tweenScale = TweenScale.Begin(item, SHOW_DURATION, SHOWED_SCALE);
   tweenScale.method = UITweener.Method.EaseOut;
   tweenScale.onFinished.Clear();

   TweenAlpha tweenAlpha = TweenAlpha.Begin(item, SHOW_DURATION, SHOWED_ALPHA);
   tweenAlpha.method = UITweener.Method.EaseOut;
   tweenAlpha.onFinished.Clear();

   if (onCompleted != null)
   {
    // Only the scale tween carries the callback; the alpha tween has the same duration and easing.
    EventDelegate.Add(tweenScale.onFinished, onCompleted, true);
   }
  }
  //---------------------------
  private void AnimateItemHide(GameObject item, EventDelegate.Callback onCompleted)
  {
   TweenScale tweenScale = TweenScale.Begin(item, HIDE_DURATION, HIDEN_SCALE);
   tweenScale.method = UITweener.Method.EaseOut;
   tweenScale.onFinished.Clear();

   TweenAlpha tweenAlpha = TweenAlpha.Begin(item, HIDE_DURATION, HIDEN_ALPHA);
   tweenAlpha.method = UITweener.Method.EaseOut;
   tweenAlpha.onFinished.Clear();

   if (onCompleted != null)
   {
    // The removal callback runs when the shrink ends, which is when the item goes back to the
    // source.
    EventDelegate.Add(tweenScale.onFinished, onCompleted, true);
   }
  }
  //---------------------------
  private void CancelItemAnimations(GameObject item)
  {
   if (item == null)
   {
    return;
   }
   // Restores the full alpha, unit scale and identity rotation, so an item that is given back and
   // shown again does not keep a half-finished animation.
   item.DisableUITweens(true);
   item.SetUIAlpha(SHOWED_ALPHA);

   var itemT = item.transform;
   itemT.localScale = Vector3.one;
   itemT.localRotation = Quaternion.identity;
  }
  //---------------------------------AvailableItems-----------------------------------------
  private ListItem GetAvailableItem(int index)
  {
   if (index < 0)
   {
    throw new ArgumentOutOfRangeException("Negative index.");
   }
   // Returns null for any index outside the window instead of throwing.
   if (index >= firstAvailableItemIndex && index <= lastAvailableItemIndex)
   {
    // вычисляем позицию в пуле
    int i = index - firstAvailableItemIndex;
    return availableItems[i];
   }
   return null;
  }
  //---------------------------
  private ListItem SetAvailableItem(int index, GameObject item)
  {
   if (item == null)
   {
    throw new ArgumentNullException("Null item reference.");
   }
   // Grows the window with empty slots up to index, then fills that slot and replaces whatever it
   // held. For example, with a window of 3..5 and index 7, slots for 6 and 7 are added.
   ExpandAvailableItems(index);
   // вычисляем позицию в пуле
   int i = index - firstAvailableItemIndex;
   var listItem = availableItems[i];
   listItem.itemGO = item;
   listItem.duringMovement = false;
   return listItem;
  }
  //---------------------------
  private ListItem InsertAvailableItem(int index, GameObject item)
  {
   if (item == null)
   {
    throw new ArgumentNullException("Null item reference.");
   }
   if (index < 0)
   {
    throw new ArgumentOutOfRangeException("Negative index.");
   }
   if (availableItems.Count > 0)
   {
    if (index < firstAvailableItemIndex)
    {
     // This and the next branch extend the window so index lies within it or just past its end.
     // The Insert below then adds a new slot there and pushes the later slots one index on, unlike
     // SetAvailableItem, which fills an existing slot.
     ExpandAvailableItems(index);
    }
    else if (index > lastAvailableItemIndex)
    {
     ExpandAvailableItems(index - 1);
    }
    // вычисляем позицию в пуле
    int i = index - firstAvailableItemIndex;
    var listItem = GetListItem();
    listItem.itemGO = item;
    availableItems.Insert(i, listItem);
    return listItem;
   }
   // With an empty window, ExpandAvailableItems makes a single slot at index, and that slot takes
   // the item.
   ExpandAvailableItems(index);// Если расширение доступно будет выбрасывать эксепшены
   var l = availableItems[0];
   l.itemGO = item;
   return l;
  }
  //---------------------------
  private GameObject ReleaseAvailableItem(int index)
  {
   var isBorderItem = (index == firstAvailableItemIndex || index == lastAvailableItemIndex);
   // вычисляем позицию в пуле
   int i = index - firstAvailableItemIndex;
   var listItem = availableItems[i];
   var item = listItem.itemGO;
   listItem.itemGO = null;
   listItem.duringMovement = false;
   if (isBorderItem)
   {
    TrimAvailableItems();
   }
   return item;
  }
  //---------------------------
  private GameObject RemoveAvailableItem(int index)
  {
   // Removing an edge slot can leave empty slots at the new edge, so those are trimmed afterwards.
   var isBorderItem = (index == firstAvailableItemIndex || index == lastAvailableItemIndex);

   // вычисляем позицию в пуле
   int i = index - firstAvailableItemIndex;
   var listItem = availableItems[i];
   var item = listItem.itemGO;
   availableItems.RemoveAt(i);
   ReturnListItem(listItem);

   if (isBorderItem)
   {
    TrimAvailableItems();
   }
   return item;
  }
  //---------------------------
  private void ExpandAvailableItems(int index)
  {
   if (index < 0)
   {
    throw new ArgumentOutOfRangeException("Negative index.");
   }
   if (availableItems.Count == 0)
   {
    // Если пул пуст то выделяем первый елемент
    var listItem = GetListItem();
    availableItems.Add(listItem);
    firstAvailableItemIndex = index;
   }
   else
   {
    // For example, with a window of 5..6 and index 2, three empty slots are added at the front and
    // the window then starts at 2.
    while (index < firstAvailableItemIndex)
    {
     var listItem = GetListItem();
     availableItems.Insert(0, listItem);
     firstAvailableItemIndex -= 1;
    }

    while (index > lastAvailableItemIndex)
    {
     var listItem = GetListItem();
     availableItems.Push(listItem);
    }
   }
  }
  //---------------------------
  private void TrimAvailableItems()
  {
   // Empty slots are removed from both ends, so afterwards the window is either empty or has an
   // item at each end.
   if (availableItems.Count < 1)
   {
    return;
   }
   ListItem listItem;
   while (availableItems.Count > 0)
   {
    listItem = availableItems.Last();
    if (listItem.itemGO == null)
    {
     ReturnListItem(listItem);
     availableItems.RemoveLast();
    }
    else
    {
     break;
    }
   }
   while (availableItems.Count > 0)
   {
    listItem = availableItems.First();
    if (listItem.itemGO == null)
    {
     ReturnListItem(listItem);
     availableItems.RemoveFirst();
     // Removing a front slot moves the window start one index on, so the remaining slots keep
     // their indices.
     firstAvailableItemIndex += 1; // одновременно двигаем firstAvailableItemIndex
    }
    else
    {
     break;
    }
   }

   if (availableItems.Count < 1)
   {
    // An empty window starts at index 0 again, as after CleanList.
    firstAvailableItemIndex = 0;
   }
  }
  //---------------------------
  private ListItem GetListItem()
  {
   if (listItemPool.Count > 0)
   {
    return listItemPool.Pop();
   }
   return new ListItem();
  }
  //---------------------------
  private void ReturnListItem(ListItem listItem)
  {
   // The slot is cleared before pooling, so a reused slot never carries an old item or movement
   // flag.
   listItem.itemGO = null;
   listItem.duringMovement = false;
   listItemPool.Add(listItem);
  }
  //---------------------------
  private void RestrictPosition()
  {
   if (dragged)
   {
    // The list is not pulled back into bounds under an active drag; OnDragFinished does it once
    // the drag ends.
    return;
   }
   // The bounds are invalidated first, so a filler that was just resized is taken into account.
   scrollView.InvalidateBounds();
   scrollView.RestrictWithinBounds(false);
  }
  //---------------------------
  private class ListItem
  {
   /// <summary>
   /// Null while the slot is reserved but shows no item.
   /// </summary>
   public GameObject itemGO;
   public bool duringMovement;
  }
 }
}
