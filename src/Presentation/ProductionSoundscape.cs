/*
 * Plays presentation audio for a running session: footsteps on the player, meows and purring on
 * the cat, and toy and garland sounds from a prop source that moves to each event. Awake builds
 * four child AudioSources and needs session, Player, Cat and Garland assigned. Update polls
 * session state, garland health, player movement and the cat's animation and state every frame.
 * Distraction Activated events add one-shot toy sounds. A shared voiceCooldown in seconds
 * throttles meows, and AudioListener.pause follows whether the session is running.
 */
using UnityEngine;
namespace SeldeTor.Presentation{
 public sealed class ProductionSoundscape:MonoBehaviour{
  [SerializeField]GameSession session;[SerializeField]AudioClip[]footsteps;[SerializeField]AudioClip softImpact,click,garlandSnap,meow,foodMeow,purr;
  AudioSource feet,voice,purring,props;float stepClock,voiceCooldown;int stepIndex,health;CatState catState;SessionState sessionState;string animationName;
  void Awake(){feet=Source(session.Player.transform,0,.10f);voice=Source(session.Cat.transform,1,.30f);purring=Source(session.Cat.transform,1,.13f);purring.loop=true;purring.clip=purr;props=Source(transform,1,.18f);health=session.Garland.MaxHealth;}
  /// <summary>
  /// Spatial 0 gives a 2D source and 1 a fully 3D one; rolloff is linear from 0.25 to 5 units and
  /// Doppler is off.
  /// </summary>
  static AudioSource Source(Transform owner,float spatial,float volume){var g=new GameObject("Presentation audio");g.transform.SetParent(owner,false);var s=g.AddComponent<AudioSource>();s.playOnAwake=false;s.spatialBlend=spatial;s.volume=volume;s.minDistance=.25f;s.maxDistance=5;s.rolloffMode=AudioRolloffMode.Linear;s.dopplerLevel=0;return s;}
  void OnEnable(){foreach(CatDistraction d in session.Distractions)d.Activated+=Activated;}
  /// <summary>
  /// The null check skips distractions already destroyed. Unpausing the listener keeps a disabled
  /// soundscape from leaving all audio paused.
  /// </summary>
  void OnDisable(){foreach(CatDistraction d in session.Distractions)if(d)d.Activated-=Activated;AudioListener.pause=false;}
  void Activated(CatDistraction toy){
   // When a RoomAudioDirector sits on this GameObject, toy activation sounds are left entirely to
   // it.
   if(GetComponent<RoomAudioDirector>())return;
   if(toy.Kind==DistractionKind.Laser&&voiceCooldown>0)return;
   props.transform.position=toy.InteractionPosition;props.PlayOneShot(toy.Kind==DistractionKind.Laser?softImpact:click);
   // Food adds a meow only when the voice is free, then blocks further meows for 8 s.
   if(toy.Kind==DistractionKind.Food&&voiceCooldown<=0){voice.PlayOneShot(foodMeow);voiceCooldown=8;}}
  void Update(){
   // Entering Running from any state except Paused counts as a fresh start. It stops voices,
   // resets the step clock, sets a 2 s meow delay and resyncs health so no snap plays at the
   // start. Resuming from Paused keeps all of these.
   if(sessionState!=session.State){if(session.State==SessionState.Running&&sessionState!=SessionState.Paused){voice.Stop();purring.Stop();props.Stop();stepClock=0;voiceCooldown=2;health=session.Garland.Health;}sessionState=session.State;}
   AudioListener.pause=!session.IsRunning;if(!session.IsRunning)return;
   voiceCooldown=Mathf.Max(0,voiceCooldown-Time.deltaTime);
   // Any frame where health falls below the last seen value plays a snap at the garland's
   // position.
   if(session.Garland.Health<health){props.transform.position=session.Garland.transform.position;props.PlayOneShot(garlandSnap);}health=session.Garland.Health;
   PlayerController p=session.Player;
   // The step clock grows by time × speed, and a step fires past 0.15. At speed 1 that is roughly
   // every 0.15 s; at speed 0.5 every 0.3 s. Pitch alternates between steps. Idling presets the
   // clock to 0.10, so the first step comes after about 0.05 s of walking at speed 1.
   if(p.Mode==PlayerMovementMode.Walking&&p.Grounded&&p.Speed>.08f){stepClock+=Time.deltaTime*p.Speed;if(stepClock>.15f&&footsteps.Length>0){stepClock=0;feet.pitch=stepIndex%2==0?.94f:1.04f;feet.volume=p.IsSneaking?.025f:.070f;feet.PlayOneShot(footsteps[stepIndex++%footsteps.Length]);}}else stepClock=.10f;
   // Entering the Cat_Meow animation always meows, whatever the cooldown, and restarts it at 10 s.
   CatController c=session.Cat;var bridge=c.GetComponent<CatAnimationBridge>();if(bridge&&bridge.CurrentAnimation!=animationName){animationName=bridge.CurrentAnimation;if(animationName=="Cat_Meow"){voice.PlayOneShot(meow);voiceCooldown=10;}}
   if(c.State!=catState){if((c.State==CatState.Suspicious||c.State==CatState.ObserveGarland)&&voiceCooldown<=0){voice.PlayOneShot(meow);voiceCooldown=10;}catState=c.State;}
   // Counts as eating when the cat is distracted by catnip or food within 0.24 units of its
   // target; the looping purr starts and stops on that edge.
   bool eating=c.State==CatState.Distracted&&c.CurrentDistraction&&(c.CurrentDistraction.Kind==DistractionKind.Catnip||c.CurrentDistraction.Kind==DistractionKind.Food)&&Vector3.Distance(c.transform.position,c.CurrentDistraction.CatTarget)<.24f;
   if(eating&&!purring.isPlaying)purring.Play();else if(!eating&&purring.isPlaying)purring.Stop();
  }
 }
}
