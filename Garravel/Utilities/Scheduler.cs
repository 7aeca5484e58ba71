using System;
using System.Collections.Generic;
using UnityEngine;

namespace Garravel {
    /// <summary>
    /// Description: Use this instead of Invoke API or IEnumerator coroutines.
    /// </summary>
    public class Scheduler : MonoBehaviour {

        #region Consts

        /// <summary>
        /// Param for Schedule function which means that task will be called only once.
        /// </summary>
        public const int CALL_ONLY_ONCE = 0;

        /// <summary>
        /// Param for Schedule function which means that task will be called repeatedly until you call Unschedule or UnscheduleAllForTarget.
        /// </summary>
        public const int REPEATS_INFINITELY = -1;

        #endregion

        #region Properties

        /// <summary>
        /// Lazily finds or creates the shared scheduler object by name. Once OnApplicationQuit has
        /// run, it never creates a new object, so during shutdown this can return null or a
        /// destroyed instance.
        /// </summary>
        public static Scheduler Instance {
            get {
                if (instance == null && !appQuits) {
                    const string instanceName = "Garravel.Scheduler";
                    var obj = GameObject.Find(instanceName);
                    if (obj == null && !appQuits) {
                        obj = new GameObject(instanceName, typeof(Scheduler));
                    }

                    // Find can still return a scene object that has no Scheduler component. In
                    // that case instance stays null and the next access searches again.
                    if (obj != null) {
                        instance = obj.GetComponent<Scheduler>();
                    }
                }
                return instance;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Does nothing itself. Calling it only touches Instance, which forces the scheduler object
        /// to be created early.
        /// </summary>
        public void Required() {

        }

        /// <summary>
        /// Schedules a callback function that is called repeatedly in the next game loop.
        /// The scheduled method is called only once.
        /// The scheduled method will not be called again until you reschedule it.
        /// </summary>
        /// <param name="action">
        /// Action to schedule.
        /// </param>
        /// <param name="delay">
        /// The schedule will not start being called until enough time has passed in the game loop.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// ArgumentNullException Will be thrown when action argument is null.
        /// </exception>
        public void Schedule(Action action, float delay) {
            Schedule(action, delay, CALL_ONLY_ONCE, null);
        }

        /// <summary>
        /// Schedules a callback function that is called repeatedly in the next game loop.
        /// The scheduled method will not be called again until you reschedule it.
        /// </summary>
        /// <param name="action">
        /// Action to schedule.
        /// </param>
        /// <param name="delay">
        /// The schedule will not start being called until enough time has passed in the game loop.
        /// </param>
        /// <param name="repeats">
        /// Number of repeating calls. To repeat indefinitely use Scheduler.REPEATS_INFINITELY constat.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// ArgumentNullException Will be thrown when action argument is null.
        /// </exception>
        public void Schedule(Action action, float delay, int repeats) {
            Schedule(action, delay, repeats, null);
        }

        /// <summary>
        /// Schedules a callback function that is called repeatedly in the next game loop.
        /// The scheduled method is called only once.
        /// The scheduled method will not be called again until you reschedule it.
        /// </summary>
        /// <param name="action">
        /// Action to schedule.
        /// </param>
        /// <param name="delay">
        /// The schedule will not start being called until enough time has passed in the game loop.
        /// </param>
        /// <param name="tag">
        /// You can tag your schedule, it'll be easier to unschedule.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// ArgumentNullException Will be thrown when action argument is null.
        /// </exception>
        public void Schedule(Action action, float delay, object tag) {
            Schedule(action, delay, CALL_ONLY_ONCE, tag);
        }

        /// <summary>
        /// Schedules a callback function that is called repeatedly in the next game loop.
        /// The scheduled method will not be called again until you reschedule it.
        /// </summary>
        /// <param name="action">
        /// Action to schedule.
        /// </param>
        /// <param name="delay">
        /// The schedule will not start being called until enough time has passed in the game loop.
        /// </param>
        /// <param name="repeats">
        /// Number of repeating calls. To repeat indefinitely use Scheduler.REPEATS_INFINITELY constat.
        /// </param>
        /// <param name="tag">
        /// You can tag your schedule, it'll be easier to unschedule.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// ArgumentNullException Will be thrown when action argument is null.
        /// </exception>
        public void Schedule(Action action, float delay, int repeats, object tag) {
            Schedule(action, delay, 0, repeats, tag);
        }

        /// <summary>
        /// Schedules a callback function that is called repeatedly in the next game loop and is called not before minFramesCount frame pass.
        /// The scheduled method will not be called again until you reschedule it.
        /// </summary>
        /// <param name="action">
        /// Action to schedule.
        /// </param>
        /// <param name="delay">
        /// The schedule will not start being called until enough time has passed in the game loop.
        /// </param>
        /// <param name="minFramesCount">
        /// Specifies the number of frames that must pass before the action is called.
        /// When setting the value this way, e.g. equal to 100, then it should be called no sooner than after 100 frames.
        /// </param>
        /// <param name="repeats">
        /// Number of repeating calls. To repeat indefinitely use Scheduler.REPEATS_INFINITELY constat.
        /// </param>
        /// <param name="tag">
        /// You can tag your schedule, it'll be easier to unschedule.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// ArgumentNullException Will be thrown when action argument is null.
        /// </exception>
        public void Schedule(Action action, float delay, uint minFramesCount, int repeats, object tag) {
            // Tasks are reused from the pool, most recent first, so scheduling allocates nothing
            // once the pool holds entries. The same action may be scheduled many times, and each
            // call adds a separate task.
            if (action != null) {
                Task task;
                if (tasksPool.Count > 0) {
                    var idx = tasksPool.Count - 1;
                    task = tasksPool[idx];
                    tasksPool.RemoveAt(idx);
                }
                else {
                    task = new Task();
                }

                task.action = action;
                task.totalTime = delay;
                task.timeLeft = delay;
                // A task taken from the pool still holds the counters from its last use, so every
                // field has to be reset here.
                task.framesCount = 0;
                task.minFramesCount = minFramesCount;
                task.repeats = repeats;
                task.tag = tag;

                // While Update is looping over tasks, adding to that list would upset its loop
                // counter. New tasks therefore wait in tasksToAdd until the end of Update.
                if (isUpdated) {
                    tasksToAdd.Add(task);
                }
                else {
                    tasks.Add(task);
                }
            }
            else {
                throw new ArgumentNullException("Action argument can't be null.");
            }
        }

        /// <summary>
        /// Stops the callback function that was previously scheduled and schedule again with new times.
        /// This method works exactly like a Schedule function. Only updates time values of existing action.
        /// </summary>
        /// <param name="action">
        /// Action which was scheduled for updating.
        /// </param>
        /// <param name="delay">
        /// The schedule will not start being called until enough time has passed in the game loop.
        /// </param>
        /// <param name="repeats">
        /// Number of repeating calls.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// ArgumentNullException Will be thrown when action argument is null.
        /// </exception>
        public void Reschedule(Action action, float delay, int repeats) {
            if (action != null) {
                // Changes timing only. Every matching task in both lists is updated, and a task
                // whose action is unknown is left unchanged and is not added. The frame counter
                // and minFramesCount keep their current values.
                for (int i = 0, count = tasks.Count; i < count; i++) {
                    var task = tasks[i];
                    if (task.action == action) {
                        task.timeLeft = delay;
                        task.totalTime = delay;
                        task.repeats = repeats;
                    }
                }

                for (int i = 0, count = tasksToAdd.Count; i < count; i++) {
                    var task = tasksToAdd[i];
                    if (task.action == action) {
                        task.timeLeft = delay;
                        task.totalTime = delay;
                        task.repeats = repeats;
                    }
                }
            }
            else {
                throw new ArgumentNullException("Action argument can't be null.");
            }
        }

        /// <summary>
        /// Stops the callback function for particular target. 
        /// Actions from this target will be called one more time but they should not reschedule itself.
        /// This method works exactly like a Schedule function.
        /// </summary>
        /// <param name="target">
        /// The target object to reschedule.
        /// </param>
        /// <param name="delay">
        /// The schedule will not start being called until enough time has passed in the game loop.
        /// </param>
        /// <param name="repeats">
        /// Number of repeating calls. To repeat indefinitely use Scheduler.REPEATS_INFINITELY constat.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// ArgumentNullException Will be thrown when target argument is null.
        /// </exception>
        public void RescheduleForTarget(object target, float delay, int repeats) {
            if (target != null) {
                for (int i = 0, count = tasks.Count; i < count; i++) {
                    var task = tasks[i];
                    // Target is compared with ==, which on object is a reference comparison. For a
                    // static method Target is null, so it never matches the non-null argument.
                    if (task.action != null && task.action.Target == target) {
                        task.timeLeft = delay;
                        task.totalTime = delay;
                        task.repeats = repeats;
                    }
                }

                for (int i = 0, count = tasksToAdd.Count; i < count; i++) {
                    var task = tasksToAdd[i];
                    if (task.action != null && task.action.Target == target) {
                        task.timeLeft = delay;
                        task.totalTime = delay;
                        task.repeats = repeats;
                    }
                }
            }
            else {
                throw new ArgumentNullException("Target object can't be null.");
            }
        }

        /// <summary>
        /// Stops the callback function for particular tag.
        /// Actions from this target will be called one more time but they should not reschedule itself.
        /// This method works exactly like a Schedule function.
        /// </summary>
        /// <param name="tag">
        /// The object with which scheduled action was tagged.
        /// </param>
        /// <param name="delay">
        /// The schedule will not start being called until enough time has passed in the game loop.
        /// </param>
        /// <param name="repeats">
        /// Number of repeating calls. To repeat indefinitely use Scheduler.REPEATS_INFINITELY constat.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// ArgumentNullException Will be thrown when tag argument is null.
        /// </exception>
        public void RescheduleForTag(object tag, float delay, int repeats) {
            if (tag != null) {
                for (int i = 0, count = tasks.Count; i < count; i++) {
                    var task = tasks[i];
                    if (ReferenceEquals(task.tag, tag)) {
                        task.timeLeft = delay;
                        task.totalTime = delay;
                        task.repeats = repeats;
                    }
                }

                for (int i = 0, count = tasksToAdd.Count; i < count; i++) {
                    var task = tasksToAdd[i];
                    if (ReferenceEquals(task.tag, tag)) {
                        task.timeLeft = delay;
                        task.totalTime = delay;
                        task.repeats = repeats;
                    }
                }
            }
            else {
                throw new ArgumentNullException("Tag object can't be null.");
            }
        }

        /// <summary>
        /// Like Invoke.CancelInvoke function, but for particular action instead of whole MonoBehaviour.
        /// Unscheduled method maybe will be called one more time.
        /// </summary>
        /// <param name="action">
        /// Action to unschedule.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// ArgumentNullException Will be thrown when action argument is null.
        /// </exception>
        public void Unschedule(Action action) {
            if (action != null) {
                // During Update, removing from tasks would shift indexes under the running loop.
                // Matches in tasks are only marked by nulling action, and Update then returns them
                // to the pool. tasksToAdd is not being iterated, so it can be cleaned up directly.
                if (isUpdated) {
                    for (int i = 0, count = tasksToAdd.Count; i < count; i++) {
                        var task = tasksToAdd[i];
                        // As a side effect, this also collects any task whose action is already
                        // null, so earlier soft-cancelled entries return to the pool.
                        if (task.action == action || task.action == null) {
                            task.action = null;
                            task.tag = null;
                            tasksToAdd.RemoveAt(i);
                            tasksPool.Add(task);
                            // Stepping i and count back by one after RemoveAt keeps the loop on
                            // the element that just moved into slot i.
                            i--;
                            count--;
                        }
                    }

                    for (int i = 0, count = tasks.Count; i < count; i++) {
                        var task = tasks[i];
                        if (task.action == action) {
                            task.action = null;
                        }
                    }
                }
                else {
                    for (int i = 0, count = tasks.Count; i < count; i++) {
                        var task = tasks[i];
                        if (task.action == action || task.action == null) {
                            task.action = null;
                            task.tag = null;
                            tasks.RemoveAt(i);
                            tasksPool.Add(task);
                            i--;
                            count--;
                        }
                    }
                }
            }
            else {
                throw new ArgumentNullException("Action argument can't be null.");
            }
        }

        /// <summary>
        /// Unschedule all methods for particular target object.
        /// </summary>
        /// <param name="obj">
        /// The target object to unschedule.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// ArgumentNullException Will be thrown when obj argument is null.
        /// </exception>
        public void UnscheduleAllForTarget(object obj) {
            if (obj != null) {
                if (isUpdated) {
                    for (int i = 0, count = tasksToAdd.Count; i < count; i++) {
                        var task = tasksToAdd[i];
                        if (task.action == null || ReferenceEquals(task.action.Target, obj)) {
                            task.action = null;
                            task.tag = null;
                            tasksToAdd.RemoveAt(i);
                            tasksPool.Add(task);
                            i--;
                            count--;
                        }
                    }

                    for (int i = 0, count = tasks.Count; i < count; i++) {
                        var task = tasks[i];
                        // The null check comes before .Target because earlier cancellations can
                        // leave entries in tasks with a null action.
                        if (task.action != null && task.action.Target == obj) {
                            task.action = null;
                        }
                    }
                }
                else {
                    for (int i = 0, count = tasks.Count; i < count; i++) {
                        var task = tasks[i];
                        if (task.action == null || task.action.Target == obj) {
                            task.action = null;
                            task.tag = null;
                            tasks.RemoveAt(i);
                            tasksPool.Add(task);
                            i--;
                            count--;
                        }
                    }
                }
            }
            else {
                throw new ArgumentNullException("Object argument can't be null.");
            }
        }

        /// <summary>
        /// Unschedule all methods for particular tag.
        /// </summary>
        /// <param name="tag">
        /// The object with which scheduled action was tagged.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// ArgumentNullException Will be thrown when tag argument is null.
        /// </exception>
        public void UnscheduleAllForTag(object tag) {
            if (tag != null) {
                if (isUpdated) {
                    for (int i = 0, count = tasksToAdd.Count; i < count; i++) {
                        var task = tasksToAdd[i];
                        if (ReferenceEquals(task.tag, tag)) {
                            task.action = null;
                            task.tag = null;
                            tasksToAdd.RemoveAt(i);
                            tasksPool.Add(task);
                            i--;
                            count--;
                        }
                    }

                    // Only action is cleared, and the tag stays on the task until Update frees it.
                    // A second call with the same tag will match it again, which does no harm.
                    for (int i = 0, count = tasks.Count; i < count; i++) {
                        var task = tasks[i];
                        if (ReferenceEquals(task.tag, tag)) {
                            task.action = null;
                        }
                    }
                }
                else {
                    for (int i = 0, count = tasks.Count; i < count; i++) {
                        var task = tasks[i];
                        if (task.action == null || ReferenceEquals(task.tag, tag)) {
                            task.action = null;
                            task.tag = null;
                            tasks.RemoveAt(i);
                            tasksPool.Add(task);
                            i--;
                            count--;
                        }
                    }
                }
            }
            else {
                throw new ArgumentNullException("Object tag can't be null.");
            }
        }

        /// <summary>
        /// Unschedule all methods which was scheduled. 
        /// </summary>
        public void UnscheduleAll() {
            // During Update, pending tasks are freed and tasks already in the running list are
            // only marked by nulling action, so Update returns them to the pool.
            if (isUpdated) {
                for (int i = 0, count = tasksToAdd.Count; i < count; i++) {
                    var task = tasksToAdd[i];
                    task.action = null;
                    task.tag = null;
                    tasksPool.Add(task);
                }

                tasksToAdd.Clear();

                for (int i = 0, count = tasks.Count; i < count; i++) {
                    tasks[i].action = null;
                }
            }
            else {
                for (int i = 0, count = tasks.Count; i < count; i++) {
                    var task = tasks[i];
                    task.action = null;
                    task.tag = null;
                    tasksPool.Add(task);
                }

                tasks.Clear();
            }
        }


        /// <summary>
        /// With this function you can schedule action which fires no sooner than specified UTC time. Controlling by game frames.
        /// </summary>
        /// <param name="action">
        /// Action to schedule.
        /// </param>
        /// <param name="utcDateTime">
        /// UTC time when you want to fire the action.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// ArgumentNullException Will be thrown when action argument is null.
        /// </exception>
        public void PreciseSchedule(Action action, DateTime utcDateTime) {
            PreciseSchedule(action, utcDateTime, null);
        }

        /// <summary>
        /// With this function you can schedule action which fires no sooner than specified UTC time. Controlling by game frames.
        /// </summary>
        /// <param name="action">
        /// Action to schedule.
        /// </param>
        /// <param name="utcDateTime">
        /// UTC time when you want to fire the action.
        /// </param>
        /// <param name="tag">
        /// You can tag your schedule, it'll be easier to unschedule.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// ArgumentNullException Will be thrown when action argument is null.
        /// </exception>
        public void PreciseSchedule(Action action, DateTime utcDateTime, object tag) {
            // Same pooling scheme as Schedule. Fire times are compared against UTC, so a local
            // DateTime will fire at a shifted moment.
            if (action != null) {
                PreciseTask task;
                if (preciseTasksPool.Count > 0) {
                    var idx = preciseTasksPool.Count - 1;
                    task = preciseTasksPool[idx];
                    preciseTasksPool.RemoveAt(idx);
                }
                else {
                    task = new PreciseTask();
                }

                task.action = action;
                task.fireTime = utcDateTime;
                task.tag = tag;

                if (isUpdated) {
                    preciseTasksToAdd.Add(task);
                }
                else {
                    preciseTasks.Add(task);
                    // Update sorts the list only when this flag is set. Any path that adds to
                    // preciseTasks outside Update has to set it, or the early break in Update will
                    // skip tasks.
                    preciseTaskQueueIsDirty = true;
                }
            }
            else {
                throw new ArgumentNullException("Action argument can't be null.");
            }
        }

        public void PreciseUnschedule(Action action) {
            // Unlike the normal tasks, these remove from preciseTasks immediately even if Update
            // is running. Calling them from inside a precise callback shifts the list that Update
            // is walking.
            for (int i = 0, count = preciseTasks.Count; i < count; i++) {
                var task = preciseTasks[i];
                if (task.action == action) {
                    task.Invalidate();
                    preciseTasksPool.Add(task);

                    preciseTasks.RemoveAt(i);
                    i--;
                    count--;
                }
            }

            for (int i = 0, count = preciseTasksToAdd.Count; i < count; i++) {
                var task = preciseTasksToAdd[i];
                if (task.action == action) {
                    task.Invalidate();
                    preciseTasksPool.Add(task);

                    preciseTasksToAdd.RemoveAt(i);
                    i--;
                    count--;
                }
            }
        }

        public void PreciseUnscheduleAllForTarget(object target) {
            if (target == null) {
                return;
            }

            for (int i = 0, count = preciseTasks.Count; i < count; i++) {
                var task = preciseTasks[i];
                if (task.action != null && ReferenceEquals(task.action.Target, target)) {
                    task.Invalidate();
                    preciseTasksPool.Add(task);

                    preciseTasks.RemoveAt(i);
                    i--;
                    count--;
                }
            }

            for (int i = 0, count = preciseTasksToAdd.Count; i < count; i++) {
                var task = preciseTasksToAdd[i];
                if (task.action != null && ReferenceEquals(task.action.Target, target)) {
                    task.Invalidate();
                    preciseTasksPool.Add(task);

                    preciseTasksToAdd.RemoveAt(i);
                    i--;
                    count--;
                }
            }
        }

        /// <summary>
        /// Unschedule all actions for supplied tag.
        /// </summary>
        /// <param name="tag">Tag to unschedul for.</param>
        public void PreciseUnscheduleAllForTag(object tag) {
            if (tag == null) {
                return;
            }

            for (int i = 0, count = preciseTasks.Count; i < count; i++) {
                var task = preciseTasks[i];
                if (ReferenceEquals(task.tag, tag)) {
                    task.Invalidate();
                    preciseTasksPool.Add(task);

                    preciseTasks.RemoveAt(i);
                    i--;
                    count--;
                }
            }

            for (int i = 0, count = preciseTasksToAdd.Count; i < count; i++) {
                var task = preciseTasksToAdd[i];
                if (ReferenceEquals(task.tag, tag)) {
                    task.Invalidate();
                    preciseTasksPool.Add(task);

                    preciseTasksToAdd.RemoveAt(i);
                    i--;
                    count--;
                }
            }
        }

        /// <summary>
        /// Unschedule all actions.
        /// </summary>
        public void PreciseUnscheduleAll() {
            for (int i = 0, count = preciseTasks.Count; i < count; i++) {
                var task = preciseTasks[i];
                task.Invalidate();
                preciseTasksPool.Add(task);
            }

            preciseTasks.Clear();

            // Pending tasks are invalidated but not added back to the pool, so these objects are
            // simply dropped.
            for (int i = 0, count = preciseTasksToAdd.Count; i < count; i++) {
                var task = preciseTasksToAdd[i];
                task.Invalidate();
            }

            preciseTasksToAdd.Clear();
        }

        #endregion

        #region MonoBehaviour callbacks

        /// <summary>
        /// isUpdated acts as a reentrancy guard. It also redirects Schedule and Unschedule calls
        /// made from callbacks into the deferred lists.
        /// </summary>
        void Update() {
            if (isUpdated) {
                throw new InvalidOperationException("Other update in progress.");
            }

            isUpdated = true;
            var dt = Time.deltaTime;

            //normal tasks processing
            for (int i = 0, count = tasks.Count; i < count; i++) {
                var task = tasks[i];
                task.timeLeft -= dt;
                // A task counts the frame it was added in only from the next Update. With
                // minFramesCount 3, it needs at least three Updates after it was added.
                task.framesCount++;
                // A null action means the task was cancelled during a previous Update. It falls
                // through here so it can be recycled.
                if (task.action != null && (task.timeLeft > 0 || task.framesCount < task.minFramesCount)) {
                    continue;
                }

                // The timer resets to the full delay, not to delay plus any overshoot, so repeat
                // intervals drift by up to one frame each cycle. The frame counter is never reset,
                // so minFramesCount only holds back the first call.
                task.timeLeft = task.totalTime;
                var action = task.action;
                var removed = false;
                // The repeats field counts extra calls after the first. With 0 the task runs once
                // and is recycled. With 2 it runs three times. Negative values never reach 0, so
                // the task repeats forever.
                if (action == null || task.repeats == 0) {
                    task.action = null;
                    task.tag = null;
                    tasksPool.Add(task);
                    // The task is removed before the action runs. The local copy of action keeps
                    // the callback available after the task fields are cleared.
                    tasks.RemoveAt(i);
                    i--;
                    count--;
                    removed = true;
                }
                else {
                    if (task.repeats > 0) {
                        task.repeats--;
                    }
                }

                if (action != null) {
                    try {
                        action();
                    }
                    catch (Exception ex) {
                        Debug.LogException(ex);
                        // An action that throws is dropped, even if it was set to repeat. The
                        // exception is logged and does not stop the other tasks.
                        if (!removed) {
                            task.action = null;
                            task.tag = null;
                            tasksPool.Add(task);
                            tasks.RemoveAt(i);
                            i--;
                            count--;
                        }
                    }
                }
            }

            //precise tasks processing
            if (preciseTasks.Count > 0) {
                if (preciseTaskQueueIsDirty) {
                    // The flag is never cleared after sorting, so once set, every later Update
                    // sorts again.
                    preciseTasks.Sort(SortPreciseTaskByFireTime);
                }

                var time = TimeUtils.CurrentFrameTime;
                // The list is sorted by fire time, so the first task that is still in the future
                // ends the scan. Count is read on each pass because items are removed inside the
                // loop.
                for (int i = 0; i < preciseTasks.Count; i++) {
                    var task = preciseTasks[i];
                    if (task.action == null || task.fireTime <= time) {
                        var action = task.action;

                        // The task is recycled before the callback runs. If the callback schedules
                        // again, it may be given this same object through the deferred list.
                        task.Invalidate();
                        preciseTasksPool.Add(task);


                        preciseTasks.RemoveAt(i);
                        i--;

                        if (action != null) {
                            try {
                                action();
                            }
                            catch (Exception ex) {
                                Debug.LogException(ex);
                            }
                        }
                    }
                    else {
                        break;
                    }
                }
            }

            // The guard is cleared before merging the pending lists. A callback that throws past
            // the catch blocks would leave it set, and every later Update would then throw.
            isUpdated = false;

            if (tasksToAdd.Count > 0) {
                for (int i = 0, count = tasksToAdd.Count; i < count; i++) {
                    tasks.Add(tasksToAdd[i]);
                }

                tasksToAdd.Clear();
            }

            if (preciseTasksToAdd.Count > 0) {
                for (int i = 0, count = preciseTasksToAdd.Count; i < count; i++) {
                    preciseTasks.Add(preciseTasksToAdd[i]);
                }

                // Newly merged precise tasks can fall anywhere in time order, so the list has to
                // be sorted again.
                preciseTaskQueueIsDirty = true;
                preciseTasksToAdd.Clear();
            }
        }

        void OnDestroy() {
            // An exception escaping Update can leave isUpdated set. Clearing it here lets
            // UnscheduleAll empty tasks rather than only tasksToAdd.
            if (isUpdated) {
                Debug.LogError("Internal error. This never should happend. OnDestroy can't be called when Update was not finished.");
                isUpdated = false;
            }
            UnscheduleAll();
            tasksPool.Clear();
        }

        void OnApplicationQuit() {
            // Stops Instance from creating a new object while the scene is being torn down.
            appQuits = true;
        }

        #endregion

        #region Private methods

        private int SortPreciseTaskByFireTime(PreciseTask a, PreciseTask b) {
            return DateTime.Compare(a.fireTime, b.fireTime);
        }

        #endregion

        #region Private static fields
        private static Scheduler instance;
        private static bool appQuits;
        private const string INSTANCE_NAME = "Garravel.Scheduler";
        #endregion

        #region Private fields

        private bool isUpdated;
        private readonly List<Task> tasks = new List<Task>();
        private readonly List<Task> tasksPool = new List<Task>();
        private readonly List<Task> tasksToAdd = new List<Task>();

        private bool preciseTaskQueueIsDirty;
        private readonly List<PreciseTask> preciseTasks = new List<PreciseTask>();
        private readonly List<PreciseTask> preciseTasksToAdd = new List<PreciseTask>();
        private readonly List<PreciseTask> preciseTasksPool = new List<PreciseTask>();

        #endregion

        #region Actions backets

        /// <summary>
        /// Pooled holder for a delayed or repeating call. action is set to null to cancel it while
        /// Update is iterating.
        /// </summary>
        private class Task {
            public Action action;
            public float totalTime;
            public float timeLeft;
            public uint framesCount;
            public uint minFramesCount;
            public int repeats;
            public object tag;

            public Task() {

            }
        }

        private class PreciseTask {
            public Action action;
            public DateTime fireTime;
            public object tag;

            public PreciseTask() {

            }

            /// <summary>
            /// Clears the references so a pooled task does not keep the callback target or the tag
            /// alive.
            /// </summary>
            public void Invalidate() {
                action = null;
                fireTime = default(DateTime);
                tag = null;
            }
        }
        #endregion
    }
}
