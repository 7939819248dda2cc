/*
 * Owns the round lifecycle: a state machine over SessionState, a countdown that can win the level,
 * and a separate reading pause that freezes play without changing State. ResetRound resets the
 * director, garland, distractions, player, interactor and cat in that order, then enters Menu or
 * Running. Every state or pause change recomputes Time.timeScale and raises Changed. Changed also
 * fires every running frame, so listeners can update the timer.
 */
using System;
using UnityEngine;
using SeldeTor.Presentation;

namespace SeldeTor
{
    public enum SessionState { Menu, Running, Paused, Won, Caught, GarlandLost }

    public sealed class GameSession : MonoBehaviour
    {
        [SerializeField, Min(1)] float levelDuration = 180;
        [SerializeField] bool timerWinsLevel = true;
        [SerializeField] LevelDirector director;
        [SerializeField] CozyMenuController pauseMenu;
        [SerializeField] GameInput input;
        [SerializeField] PlayerController player;
        [SerializeField] PlayerInteractor interactor;
        [SerializeField] CatController cat;
        [SerializeField] GarlandController garland;
        [SerializeField] CatDistraction[] distractions;
        public LevelDirector Director => director;

        public event Action Changed;
        public SessionState State { get; private set; }
        public float Remaining { get; private set; }
        /// <summary>Global read-attention lock.</summary>
        public bool ReadingPaused { get; private set; }
        /// <summary>
        /// Gameplay gates on this, so a reading pause halts everything that checks it even though
        /// State stays Running.
        /// </summary>
        public bool IsRunning => State == SessionState.Running && !ReadingPaused;
        public bool TimerWinsLevel => timerWinsLevel;
        public float Duration => levelDuration;
        public PlayerController Player => player;
        public CatController Cat => cat;
        public GarlandController Garland => garland;
        public CatDistraction[] Distractions => distractions;

        void Start() { ResetRound(false); }

        void Update()
        {
            // The pause key is ignored while reading, and is skipped in any frame where the pause
            // menu reports it has consumed Escape.
            if (!ReadingPaused && input.PausePressed)
            {
                // A note's close button consumes this same key; never re-freeze in that frame.
                if (!pauseMenu || !pauseMenu.ConsumedEscapeThisFrame) TogglePause();
            }
            if (!IsRunning) return;
            // With this off, Remaining stays at the full duration.
            if (timerWinsLevel)
            {
                Remaining = Mathf.Max(0, Remaining - Time.deltaTime);
                // A win requires the garland to survive. After 180 seconds of running frames
                // Remaining reaches 0 and State becomes Won, which sets timeScale to 0.
                if (Remaining <= 0 && garland.Health > 0) SetState(SessionState.Won);
            }
            Changed?.Invoke();
        }

        public void StartGame() { ResetRound(true); }
        public void Restart() { ResetRound(true); }
        public void ReturnToMenu() { ResetRound(false); }

        void ResetRound(bool run)
        {
            // Clears any reading pause and restores normal time first, so the resets below run at
            // normal speed.
            ReadingPaused = false; Time.timeScale = 1;
            Remaining = levelDuration;
            if (director) director.ResetLevel();
            garland.ResetGarland();
            foreach (CatDistraction distraction in distractions) distraction.ResetDistraction();
            player.ResetPlayer();
            interactor.ClearSelection();
            cat.ResetCat();
            SetState(run ? SessionState.Running : SessionState.Menu);
        }

        public void TogglePause()
        {
            // Does nothing during a reading pause and only switches between Running and Paused;
            // Menu, Won, Caught and GarlandLost are unaffected.
            if (ReadingPaused) return;
            if (State == SessionState.Running) SetState(SessionState.Paused);
            else if (State == SessionState.Paused) SetState(SessionState.Running);
        }

        /// <summary>
        /// A catch counts only while running and only when the cat is allowed to hunt the player.
        /// </summary>
        public void CatchPlayer() { if (IsRunning && cat.PlayerHuntAllowed) SetState(SessionState.Caught); }

        public void GarlandDestroyed() { if (IsRunning) SetState(SessionState.GarlandLost); }

        /// <summary>Deterministic reading lock.</summary>
        public void SetReadingPause(bool value)
        {
            if (ReadingPaused == value) return;
            ReadingPaused = value;
            // Time freezes while reading and resumes only if State is still Running.
            Time.timeScale = IsRunning ? 1 : 0;
            Changed?.Invoke();
        }

        void SetState(SessionState state)
        {
            State = state;
            Time.timeScale = IsRunning ? 1 : 0;
            Changed?.Invoke();
        }

        /// <summary>
        /// Restores normal time, so destroying the session while paused does not leave time frozen.
        /// </summary>
        void OnDestroy() => Time.timeScale = 1;
    }
}
