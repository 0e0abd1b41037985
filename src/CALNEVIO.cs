/*
 * Keeps a set of game-time timers keyed by an ID and SubID pair and reports each one that runs out
 * through a single callback. Real time is measured with a stopwatch and turned into game seconds
 * by multiplying by the game's time compression level. Each Update call takes the gap since the
 * previous call and feeds it to every TimerObject. It then re-arms looping timers, removes
 * finished one-shot ones and invokes the callback for each finished timer. Update must be driven
 * from outside; the class also runs it before adding, starting or stopping timers, on Stop, and on
 * every time compression change while started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

using ScriptManagerWrappers;



namespace ObleZa.SilentHunter5
{
    public class CALNEVIO
    {
        /// <summary>
        /// Gates the timing pass in Update; while false, Update only refreshes tclevel.
        /// </summary>
        private bool timerrunning;
        /// <summary>
        /// Game seconds in the most recent gap measured by Update, applied to every item in that
        /// pass.
        /// </summary>
        private float elapsedtime;
        /// <summary>
        /// Measures real time since the last Update; it is reset and restarted on each pass so
        /// every gap is counted once.
        /// </summary>
        private System.Diagnostics.Stopwatch timer;
        /// <summary>
        /// AddItem keeps at most one entry per (ID, SubID) pair; keys are doubles compared with
        /// exact equality.
        /// </summary>
        private List<TimerObject> items;
        /// <summary>
        /// Callback signature: the timer's ID, its SubID and its elapsedtime field at the moment it
        /// is reported.
        /// </summary>
        public delegate void func(double ID, double SubID, float elapsedtime);
        private func eventtoraise;
        /// <summary>
        /// Time compression level read at the end of the last Update and used to scale the next
        /// gap; as an int field it is 0 until Update first reads Menu.
        /// </summary>
        private int tclevel;

        private MenuRootWrapper Menu;
        private GameWrapper Game;

        /// <summary>
        /// Without a callback here, Initialize must be called before any timer finishes, because
        /// Update invokes the callback without a null check.
        /// </summary>
        public CALNEVIO(
            MenuRootWrapper Menupassed,
            GameWrapper gamepassed)
        {
            Trace.WriteLine("CALNEVIO constructor");
            this.Menu = Menupassed;
            this.Game = gamepassed;

            timerrunning = false;
            timer = new Stopwatch();
            items = new List<TimerObject>();
            elapsedtime = 0;
        }

        public CALNEVIO(
            MenuRootWrapper Menupassed,
            GameWrapper gamepassed,
            func etr)
        {
            Trace.WriteLine("CALNEVIO constructor");
            this.Menu = Menupassed;
            this.Game = gamepassed;
            timerrunning = false;
            timer = new Stopwatch();
            items = new List<TimerObject>();
            eventtoraise = etr;
            elapsedtime = 0;
        }

        /// <summary>
        /// Replaces the callback; the next finished timer is reported through the new one.
        /// </summary>
        public void Initialize( func etr)
        {
            Trace.WriteLine("CALNEVIO Initialize");
            eventtoraise = etr;
        }
        /// <summary>
        /// Starts measuring from now and subscribes to time compression changes, so each change
        /// runs an Update at the old level first.
        /// </summary>
        public void Start()
        {
            timerrunning = true;
            timer.Start();
            if (this.Menu != null)
            {
                this.Menu.TimeCompressionChanged +=
                    new INativeClassWrapper.ParametrizedEventDelegate(this.UpdateTCLevel);
            }
            Trace.WriteLine("Timer started");
        }

        /// <summary>
        /// Update runs before the flag is cleared so the final gap is credited and timers due in it
        /// are still reported.
        /// </summary>
        public void Stop()
        {
            Trace.WriteLine("Stopping high precision timer");
            this.Update();
            timerrunning = false;
            timer.Stop();
            if (this.Menu != null)
            {
                // The handler that Start subscribed is removed; a handler created from the same
                // method and target compares equal, so removal succeeds even with a new delegate
                // instance.
                this.Menu.TimeCompressionChanged -=
                    new INativeClassWrapper.ParametrizedEventDelegate(this.UpdateTCLevel);
            }
            Trace.WriteLine("Timer stopped");
        }

        /// <summary>
        /// If the key already exists the call does nothing and the existing timer keeps its
        /// settings. Update runs before the add, so the time so far goes to existing timers only
        /// and the new one starts from zero.
        /// </summary>
        public void AddItem(
            double ID, double SubID, float duration, bool loop, bool running)
        {
            foreach (var timerobj in this.items)
            {
                if (timerobj.ID == ID & (timerobj.SubID == SubID))
                {
                    return;
                }
            }
            var newtimerobj = new TimerObject(ID, SubID, duration, loop, running);
            this.Update();
            items.Add(newtimerobj);
            
        } 
        /// <summary>
        /// Creates a timer that finishes when the game clock reaches endtime and, if looping,
        /// re-arms one day later.
        /// </summary>
        public void AddItem(
            double ID, double SubID, System.DateTime endtime, bool loop, bool running)
        {
            foreach (var timerobj in this.items)
            {
                if (timerobj.ID == ID & (timerobj.SubID == SubID))
                {
                    return;
                }
            }
            var newtimerobj = new TimerObject(ID, SubID, ref Game, endtime,
                 loop, running);

            this.Update();
            items.Add(newtimerobj);
        }
        /// <summary>
        /// Like the end-time overload, but a looping timer re-arms by the hours, minutes and
        /// seconds of period instead of by a day.
        /// </summary>
        public void AddItem(
            double ID, double SubID, System.DateTime endtime, 
            System.DateTime period, bool loop, bool running)
        {
            foreach (var timerobj in this.items)
            {
                if (timerobj.ID == ID & (timerobj.SubID == SubID))
                {
                    return;
                }
            }
            var newtimerobj = new TimerObject(ID, SubID, ref Game, 
                endtime,
                 period, loop, running);
            this.Update();
            items.Add(newtimerobj);
        }

        /// <summary>
        /// Removes the first entry matching the key; an unknown key is ignored.
        /// </summary>
        public void RemoveItem(double ID, double SubID)
        {
            TimerObject found =null;
            foreach (var timerobj in this.items)
            {
                if (timerobj.ID == ID & (timerobj.SubID == SubID))  
                {
                    found = timerobj;
                    break;
                }
            };
            if (found != null)
            {
                try
                {
                    items.Remove(found);
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Removing first means the new settings always take effect, whereas AddItem alone keeps an
        /// existing timer with the same key.
        /// </summary>
        public void RemoveThenAddItem(
            double ID, double SubID, float duration, bool loop, bool running)
        {
            this.RemoveItem(ID, SubID);
            this.AddItem(ID, SubID, duration, loop, running);
        }
        public void RemoveThenAddItem(
          double ID, double SubID, System.DateTime endtime, bool loop, bool running)
        {
            this.RemoveItem(ID, SubID);
            this.AddItem(ID, SubID,  endtime, loop, running);
        }
        public void RemoveThenAddItem(
            double ID, double SubID, System.DateTime endtime, 
            System.DateTime period, bool loop, bool running)
        {
            this.RemoveItem(ID, SubID);
            this.AddItem(ID, SubID, 
                endtime, period, loop, running);
        }
        
        /// <summary>
        /// Each inner list gives ID at index 0 and SubID at index 1; the parameter hides the field,
        /// but RemoveItem works on the field. An inner list with fewer than two elements throws.
        /// </summary>
        public void RemoveItems(List<List<int>> items)
        {
            for (int i = 0; i < items.Count; i++)
            RemoveItem(items[i][0], items[i][1]);
        }
        /// <summary>
        /// Drops every timer without an Update or callback, so none of them is reported.
        /// </summary>
        public void RemoveAllItems()
        {
            items.Clear();
        }

        /// <summary>
        /// Update first so the gap before the change is applied under the old running state; a
        /// stopped timer gains no time and, for end-time timers, does not check the clock.
        /// </summary>
        public void StartItem(double ID, double SubID)
        {
            this.Update();
            foreach (var timerobj in this.items)
            {
                if (timerobj.ID == ID & (timerobj.SubID == SubID))
                {
                    timerobj.UpdateRunning(true);
                    break;
                }
            }
        }
        /// <summary>
        /// Same ordering as StartItem; only the first matching timer is changed.
        /// </summary>
        public void StopItem(double ID, double SubID)
        {
            this.Update();
            foreach (var timerobj in this.items)
            {
                if (timerobj.ID == ID & (timerobj.SubID == SubID))
                {
                    timerobj.UpdateRunning(false);
                    break;
                }
            }
        }

        /// <summary>
        /// Update first, then marks every timer as running; the list itself is unchanged.
        /// </summary>
        public void StartAllItems()
        {
            this.Update();
            foreach (var timerobj in this.items)
            {
                timerobj.UpdateRunning(true);
            }
        }
        public void StopAllItems()
        {
            this.Update();
            foreach (var timerobj in this.items)
            {
                timerobj.UpdateRunning(false);
            }
        }

        /// <summary>
        /// Reports the running flag, not whether time is left; an unknown key gives false, the same
        /// as a stopped timer.
        /// </summary>
        public bool IsTimerActive(double ID, double SubID)
        {
            foreach (var timerobj in this.items)
            {
                if (timerobj.ID == ID & (timerobj.SubID == SubID))
                {
                    return timerobj.running;
                }
            }
            return false;
        }

        public bool IsTimerAdded(double ID, double SubID)
        {
            foreach (var timerobj in this.items)
            {
                if (timerobj.ID == ID & (timerobj.SubID == SubID))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finished timers are gathered first and removed afterwards, because removing from items
        /// inside the foreach would break the enumeration. The callback runs last, after removals,
        /// so a handler that queries IsTimerAdded already sees finished one-shot timers gone.
        /// </summary>
        public void Update()
        {
            if (this.timerrunning)
            {
                this.timer.Stop();
                // Real milliseconds are scaled by the time compression level in force during the
                // gap, read at the end of the previous call, so at level 8 a 500 ms gap gives
                // 500 * 8 / 1000 = 4 game seconds.
                this.elapsedtime =
                    Convert.ToSingle(this.timer.ElapsedMilliseconds * tclevel / 1000.0);
                this.timer.Reset();
                this.timer.Start();
                {
                    List<TimerObject> toremove = new List<TimerObject>();
                    List<TimerObject> toreport = new List<TimerObject>();
                    foreach (var timerobj in this.items)
                    {
                        timerobj.Update(elapsedtime);
                        if (timerobj.finished)
                        {
                            toreport.Add(timerobj);
                            // InitLoop runs before the callback loop, so a looping duration timer
                            // is reported with elapsedtime already back at 0, while a one-shot
                            // timer is reported with its full total.
                            if (timerobj.loop)
                            {
                                timerobj.InitLoop();                                
                            }
                            else
                            {
                                toremove.Add(timerobj);
                            }
                        }
                    };
                    foreach (var timerobj in toremove)
                    {
                        // Removal is by key; since keys are unique, the first match is this
                        // object.
                        this.RemoveItem(timerobj.ID, timerobj.SubID);
                    }
                    foreach (TimerObject timerobj in toreport)
                    {
                        this.eventtoraise.Invoke(timerobj.ID, timerobj.SubID, timerobj.elapsedtime);
                    }
                }
            }
            // With no Menu, tclevel keeps whatever value it already holds.
            if (this.Menu != null)
            {
               tclevel = this.Menu.TimeCompression;
            }
        }

        /// <summary>
        /// Stop runs its final Update first, so timers due in the last gap are still reported
        /// before the list is cleared.
        /// </summary>
        public void Reset()
        {
            Trace.WriteLine("high precision timer reset");
            this.Stop();
            this.items.Clear();
            this.timer.Reset();
        }
        /// <summary>
        /// Returns the level cached at the last Update, not a fresh read from Menu.
        /// </summary>
        public int GetTCLevel()
        {
            return this.tclevel;
        }

        /// <summary>
        /// Handler for Menu.TimeCompressionChanged; the argument is ignored, and Update credits the
        /// gap at the old level before reading the new one.
        /// </summary>
        public void UpdateTCLevel(INativeClassWrapper args)
        {
            this.Update();
        }

        /// <summary>
        /// Releases the callback and stopwatch; since timer becomes null, the object is not meant
        /// to be started or stopped again afterwards.
        /// </summary>
        public void Destroy()
        {
            timerrunning = false;
            items.Clear();
            timer.Stop();
            eventtoraise = null;
            timer = null;
        }
    }
    /// <summary>
    /// One timer entry: either a duration in game seconds fed by CALNEVIO.Update, or an end time
    /// compared with the game clock.
    /// </summary>
    class TimerObject
    {
        /// <summary>
        /// Game seconds accumulated while running; it grows for both kinds, but only duration
        /// timers compare it and reset it.
        /// </summary>
        internal float elapsedtime = 0;
        /// <summary>
        /// Set by Update and cleared only by InitLoop; CALNEVIO removes the object instead when it
        /// does not loop.
        /// </summary>
        internal bool finished = false;
        internal double ID;
        internal double SubID;
        private float duration;
        private DateTime endtime;
        private DateTime period;
        internal bool loop;
        internal bool running;
        private enumtype type;
        private enum enumtype
        {
            duration,
            time
        }
        private GameWrapper Game;
        /// <summary>
        /// True for the end-time-only constructor, which re-arms by one day; false when a period is
        /// given.
        /// </summary>
        private bool repeatsdaily;

        public TimerObject(
            double IDpassed, double SubIDpassed, float durationpassed, bool looppassed, bool runningpassed)
        {
            this.ID = IDpassed;
            this.SubID = SubIDpassed;
            this.duration = durationpassed;
            this.loop = looppassed;
            this.running = runningpassed;
            type = enumtype.duration;
        }
        public TimerObject(double IDpassed, double SubIDpassed, 
            ref GameWrapper gamepassed, System.DateTime endtimepassed, bool looppassed, bool runningpassed)
        {
            this.ID = IDpassed;
            this.SubID = SubIDpassed;
            this.duration = 0; 
            this.endtime = endtimepassed;
            this.loop = looppassed;
            this.running = runningpassed;
            this.Game = gamepassed;
            this.repeatsdaily = true;
            type = enumtype.time;
        }
        public TimerObject(double IDpassed, double SubIDpassed, 
            ref GameWrapper gamepassed, System.DateTime endtimepassed, DateTime periodpassed,
            bool looppassed, bool runningpassed)
        {
            this.ID = IDpassed;
            this.SubID = SubIDpassed;
            this.duration = 0;
            this.endtime = endtimepassed;
            this.loop = looppassed;
            this.running = runningpassed;
            this.Game = gamepassed;
            this.repeatsdaily = false;
            this.period = periodpassed;
            type = enumtype.time;
        }

        /// <summary>
        /// Does nothing while stopped. Example: duration 10 with passes of 4, 4 and 4 game seconds
        /// gives 4, 8, then 12, which finishes with 2 seconds over.
        /// </summary>
        public void Update(float elapsedtimepassed)
        {
            if (running)
            {
                this.elapsedtime += elapsedtimepassed;
                if (type == enumtype.duration)
                {
                    if (elapsedtime >= duration)
                    {
                        this.finished = true;
                        return;
                    }
                }
                else if(type == enumtype.time)
                {
                    // This kind compares the game clock itself, not the scaled gaps, so its
                    // accuracy does not depend on tclevel.
                    if (Game.CurrentGameDateTime >= endtime)
                    {
                        this.finished = true;
                    }
                }
            }
        }

        /// <summary>
        /// Advances the end time by one step only; if the game clock is already past the new end
        /// time, the next Update finishes the timer again.
        /// </summary>
        public void InitLoop()
        {
            finished = false;
            if(type == enumtype.duration)
            {
                // Any overshoot is dropped, so after the 12-second finish in the Update example
                // the next cycle starts from 0, not from 2.
                elapsedtime = 0;
            }
            else if (type == enumtype.time)
            {
                if (repeatsdaily)
                {
                    this.endtime = this.endtime.AddDays(1);
                }
                else 
                {
                    // Only the time-of-day parts of period are used and its date is ignored; a
                    // period of 01:30:45 moves the end time on by 1 h 30 min 45 s.
                    this.endtime = this.endtime.AddHours(period.Hour);
                    this.endtime = this.endtime.AddMinutes(period.Minute);
                    this.endtime = this.endtime.AddSeconds(period.Second);
                }
            }
        }
        /// <summary>
        /// Only flips the flag; accumulated time is kept, so a restarted duration timer resumes
        /// where it stopped.
        /// </summary>
        public void UpdateRunning(bool runningpassed)
        {
            this.running = runningpassed;
        }
    }   
}
