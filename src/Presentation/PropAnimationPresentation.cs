/*
 * Drives the visual art of one prop each LateUpdate, chosen by kind: Mouse, WorldLaser, HeldLaser,
 * Packet, Car or Zipline. Execution order 80 puts it after default-order scripts, so it reads
 * gameplay state that is already updated for the frame. Initialize caches every animated
 * transform's home pose once. ResetPose restores those poses and zeroes the counters;
 * SessionChanged calls it on Menu or on a jump in remaining time. Other code reads
 * ActivationCount, AnimationProgress and AnimationActive, which each Tick method sets in its own
 * way.
 */
using UnityEngine;
namespace SeldeTor.Presentation{
 /// <summary>
 /// Selects which Tick method LateUpdate runs.
 /// </summary>
 public enum PropPresentationKind{Mouse,WorldLaser,HeldLaser,Packet,Car,Zipline}
 [DefaultExecutionOrder(80)] public sealed class PropAnimationPresentation:MonoBehaviour{
  public PropPresentationKind kind;public GameSession session;public GameInput input;public CatDistraction distraction;public LaserDistraction laser;
  public ToyCarController car;public ZiplineController zipline;public Transform art,key,button,sealLeft,sealRight,trolleySource,grip;public Transform[]hands=new Transform[0],sourceWheels=new Transform[0],wheelArt=new Transform[0];
  public Renderer lens;public LineRenderer tail,laserBeam;public Renderer[]suppressedSources=new Renderer[0];public AudioSource audioSource;public AudioClip actionSound,secondarySound;public float steerDegrees=22;
  /// <summary>
  /// clock counts seconds and advances only while the session runs. open and heldBlend are 0–1
  /// blends. lastRemaining holds the previous session time, which SessionChanged uses to detect
  /// resets.
  /// </summary>
  Vector3 artHome,buttonHome,gripHome,lastTrolley;Quaternion artRotation,keyHome,leftHome,rightHome,gripRotation;Vector3[]handHomes;Quaternion[]wheelHomes;float[]wheelPhase,wheelRoll;Vector3[]lastWheelCentres;float[]wheelRadii;MaterialPropertyBlock lensProperties;float clock,open,steering,heldBlend,lastRemaining;bool wasActive,wasHeld,wasRiding,wasPressed,initialized;public int ActivationCount{get;private set;}public float AnimationProgress{get;private set;}public bool AnimationActive{get;private set;}
  void Awake(){Initialize();}
  /// <summary>
  /// Initialize is guarded, so calling it again here is harmless. The subscriptions let Activated
  /// restart the clock and SessionChanged reset the pose.
  /// </summary>
  void OnEnable(){Initialize();if(distraction)distraction.Activated+=Activated;if(session)session.Changed+=SessionChanged;Suppress();}
  void OnDisable(){if(distraction)distraction.Activated-=Activated;if(session)session.Changed-=SessionChanged;}
  void Initialize(){if(initialized)return;initialized=true;if(art){artHome=art.localPosition;artRotation=art.localRotation;}if(button)buttonHome=button.localPosition;if(key)keyHome=key.localRotation;if(sealLeft)leftHome=sealLeft.localRotation;if(sealRight)rightHome=sealRight.localRotation;if(grip){gripHome=grip.localPosition;gripRotation=grip.localRotation;}
   // A wheel's radius is half the height of the combined renderer bounds of its art: bounds 0.07
   // tall give 0.035. Wheels with no renderers fall back to 0.0325, and every radius is floored at
   // 0.005 so roll math never divides by zero.
   handHomes=new Vector3[hands.Length];for(int i=0;i<hands.Length;i++)if(hands[i])handHomes[i]=hands[i].localPosition;wheelHomes=new Quaternion[sourceWheels.Length];wheelPhase=new float[sourceWheels.Length];wheelRoll=new float[sourceWheels.Length];lastWheelCentres=new Vector3[sourceWheels.Length];wheelRadii=new float[sourceWheels.Length];for(int i=0;i<sourceWheels.Length;i++){if(sourceWheels[i])lastWheelCentres[i]=sourceWheels[i].position;var renderers=i<wheelArt.Length&&wheelArt[i]?wheelArt[i].GetComponentsInChildren<Renderer>():new Renderer[0];float radius=0.0325f;if(renderers.Length>0){var bounds=renderers[0].bounds;foreach(var r in renderers)bounds.Encapsulate(r.bounds);radius=bounds.size.y*.5f;}wheelRadii[i]=Mathf.Max(.005f,radius);} for(int i=0;i<sourceWheels.Length;i++)if(sourceWheels[i])wheelHomes[i]=sourceWheels[i].localRotation;lensProperties=new MaterialPropertyBlock();lastRemaining=session?session.Remaining:0;if(trolleySource)lastTrolley=trolleySource.position;}
  /// <summary>
  /// Suppress also runs from LateUpdate and ResetPose, so the flag is set again every frame.
  /// </summary>
  void Suppress(){foreach(var r in suppressedSources)if(r)r.forceRenderingOff=true;}
  void Activated(CatDistraction unused){clock=0;wasActive=true;ActivationCount++;}
  void Sound(AudioClip clip){if(audioSource&&clip){if(art)audioSource.transform.position=art.position;audioSource.PlayOneShot(clip);}}
  /// <summary>
  /// Resets on Menu, or when remaining time jumps up by more than 0.5 s while running. A normal
  /// countdown never triggers it.
  /// </summary>
  void SessionChanged(){if(!session)return;if(session.State==SessionState.Menu||(session.IsRunning&&session.Remaining>lastRemaining+.5f))ResetPose();lastRemaining=session.Remaining;}
  /// <summary>
  /// Setting landing to 10 puts the zipline well past its 0.3 s landing window, so no dismount
  /// bounce plays after a reset.
  /// </summary>
  public void ResetPose(){clock=open=steering=heldBlend=0;landing=10;wasActive=wasHeld=wasRiding=wasPressed=false;ActivationCount=0;AnimationProgress=0;AnimationActive=false;
   if(art){art.localPosition=artHome;art.localRotation=artRotation;}if(button)button.localPosition=buttonHome;if(key)key.localRotation=keyHome;if(sealLeft)sealLeft.localRotation=leftHome;if(sealRight)sealRight.localRotation=rightHome;if(grip){grip.localPosition=gripHome;grip.localRotation=gripRotation;}
   // Wheel art snaps to the source wheels with the car's heading and zero roll. lastWheelCentres
   // is recaptured so the next car tick adds no roll for the jump.
   for(int i=0;i<hands.Length;i++)if(hands[i])hands[i].localPosition=handHomes[i];for(int i=0;i<wheelPhase.Length;i++){wheelRoll[i]=0;if(sourceWheels[i])wheelPhase[i]=WheelAngle(i);if(sourceWheels[i])lastWheelCentres[i]=sourceWheels[i].position;if(i<wheelArt.Length&&wheelArt[i]&&car){wheelArt[i].position=sourceWheels[i].position;wheelArt[i].rotation=car.transform.rotation;}}
   Suppress();
  }
  void LateUpdate(){
   // dt is zero unless the session runs, which freezes every clock and blend during pause or menu.
   Suppress();float dt=session&&session.IsRunning?Time.deltaTime:0;clock+=dt;
   switch(kind){case PropPresentationKind.Mouse:TickMouse();break;case PropPresentationKind.WorldLaser:TickLaser(false,dt);break;case PropPresentationKind.HeldLaser:TickLaser(true,dt);break;case PropPresentationKind.Packet:TickPacket(dt);break;case PropPresentationKind.Car:TickCar(dt);break;case PropPresentationKind.Zipline:TickZipline(dt);break;}
  }
  void TickMouse(){
   // For the first 0.45 s the key winds at −480°/s to −216°, then turns back at +220°/s. At clock
   // 1.0 that gives −216 + 0.55 × 220 = −95°. Progress reaches 1 at 0.45 s.
   bool active=distraction&&distraction.IsActive;AnimationActive=active;AnimationProgress=active?Mathf.Clamp01(clock/.45f):0;if(active&&!wasActive){clock=0;ActivationCount++;} if(key)key.localRotation=keyHome*Quaternion.AngleAxis(active?(clock<.45f?-clock*480:-216+(clock-.45f)*220):0,Vector3.right);
   // Each tail point's sway scales with f, its position from 0 at the base to 1 at the tip, so the
   // base stays still while the tip swings.
   if(art){art.localPosition=artHome+Vector3.up*(active?Mathf.Abs(Mathf.Sin(clock*18))*.008f:0);art.localRotation=artRotation*Quaternion.Euler(0,0,active?Mathf.Sin(clock*12)*2:0);} if(tail)for(int i=0;i<tail.positionCount;i++){float f=i/(float)(tail.positionCount-1);tail.SetPosition(i,new Vector3(Mathf.Sin(f*4+(active?clock*9:0))*.045f*f,-.025f-.055f*f,-.22f-.29f*f));}
   wasActive=active;
  }
  void TickLaser(bool held,float dt){
   if(!laser||!art)return;
   // The held laser shows only while held, running and walking; the world laser shows until it is
   // acquired.
   bool shown=held?(laser.Held&&session&&session.IsRunning&&session.Player.Mode==PlayerMovementMode.Walking):!laser.Acquired;art.gameObject.SetActive(shown);
   bool firing=shown&&held&&input&&input.FireHeld;
   // The action sound plays on the press edge, not on every held frame.
   if(held&&firing&&!wasPressed)Sound(actionSound);wasPressed=firing;
   if(held){
    if(shown&&!wasHeld){heldBlend=0;ActivationCount++;}
    // heldBlend moves 4 units per second, so raising takes 0.25 s. At blend 0 the art sits 0.045
    // lower and tilted 16°. Sway scales with player speed over 0.8, clamped to 1.
    heldBlend=Mathf.MoveTowards(heldBlend,shown?1:0,dt*4);float e=Mathf.SmoothStep(0,1,heldBlend);float motion=session?Mathf.Clamp01(session.Player.Speed/.8f):0;
    art.localPosition=artHome+Vector3.down*(.045f*(1-e))+Vector3.up*(Mathf.Sin(clock*9)*.0008f*motion);
    art.localRotation=artRotation*Quaternion.Euler(16*(1-e),0,Mathf.Sin(clock*7)*motion*.8f);
    AnimationProgress=e;AnimationActive=shown;
    // The beam start is pinned 2 mm in front of the lens after other scripts have moved the art.
    if(firing&&laserBeam&&laserBeam.enabled&&lens)laserBeam.SetPosition(0,lens.transform.position+lens.transform.forward*.002f);
    wasHeld=shown;
   }
   // The lens glow changes through a property block, so no material is instanced per renderer.
   if(button)button.localPosition=buttonHome+Vector3.down*(firing?.0016f:0);if(lens){if(lensProperties==null)lensProperties=new MaterialPropertyBlock();lensProperties.SetColor("_EmissionColor",firing?new Color(3.2f,.06f,.025f):new Color(.015f,.004f,.003f));lens.SetPropertyBlock(lensProperties);}}
  void TickPacket(float dt){
   // A depleted packet stays open. At 2.5 per second opening takes 0.4 s, the seals turn ±75°, and
   // AnimationActive is true only mid-transition.
   bool active=distraction&&(distraction.IsDepleted||distraction.IsActive);open=Mathf.MoveTowards(open,active?1:0,dt*2.5f);float openEased=Mathf.SmoothStep(0,1,open);
   if(sealLeft)sealLeft.localRotation=leftHome*Quaternion.Euler(0,0,-75*openEased);if(sealRight)sealRight.localRotation=rightHome*Quaternion.Euler(0,0,75*openEased);AnimationProgress=openEased;AnimationActive=open>0&&open<1;if(active&&!wasActive){ActivationCount++;clock=0;}wasActive=active;
  }
  /// <summary>
  /// Gives the source wheel's angle about local X relative to its home. For a pure X rotation q =
  /// (sin(θ/2), 0, 0, cos(θ/2)), so 2·atan2(x, w) = θ; 90° gives 2 × 45.
  /// </summary>
  float WheelAngle(int i){var q=Quaternion.Inverse(wheelHomes[i])*sourceWheels[i].localRotation;return Mathf.Atan2(q.x,q.w)*Mathf.Rad2Deg*2;}
  void TickCar(float dt){
   if(!car)return;
   if(car.Driving&&!wasActive)Sound(actionSound);else if(!car.Driving&&wasActive)Sound(secondarySound);wasActive=car.Driving;
   // Visual steering eases toward input × steerDegrees at 100°/s and returns to 0 when not
   // driving.
   float target=car.Driving&&input?input.Move.x*steerDegrees:0;steering=Mathf.MoveTowards(steering,target,dt*100);
   for(int i=0;i<sourceWheels.Length&&i<wheelArt.Length;i++)if(sourceWheels[i]&&wheelArt[i]){
    // Wheels with positive local z count as front.
    bool front=sourceWheels[i].localPosition.z>0;float sourceSteer=front?steering:0;
    if(front&&Mathf.Abs(steering)>.1f){
     // wheelbase and trackWidth are this wheel's largest z and x distances to any other wheel.
     float wheelbase=0,trackWidth=0;foreach(var wheel in sourceWheels)if(wheel){wheelbase=Mathf.Max(wheelbase,Mathf.Abs(wheel.localPosition.z-sourceWheels[i].localPosition.z));trackWidth=Mathf.Max(trackWidth,Mathf.Abs(wheel.localPosition.x-sourceWheels[i].localPosition.x));}
     float radius=wheelbase/Mathf.Tan(Mathf.Abs(steering)*Mathf.Deg2Rad);
     bool outer=Mathf.Sign(sourceWheels[i].localPosition.x)==Mathf.Sign(steering);
     // Gives each front wheel a different angle around a shared turn centre. With wheelbase 0.1,
     // steering 22° and track 0.08, radius is 0.1/tan22° ≈ 0.2475. Wheels on the steering sign's
     // side use 0.2075, giving 25.7°; the others use 0.2875, giving 19.2°. The 0.02 floor stops
     // the angle flipping on very tight turns.
     sourceSteer=Mathf.Sign(steering)*Mathf.Atan2(wheelbase,Mathf.Max(.02f,radius+(outer?-1:1)*trackWidth*.5f))*Mathf.Rad2Deg;
    }
    var direction=car.transform.rotation*Quaternion.Euler(0,sourceSteer,0)*Vector3.forward;var center=sourceWheels[i].position;
    // Roll adds the distance moved along the wheel's heading divided by its radius, in degrees:
    // 0.01 forward on radius 0.0325 adds about 17.6°.
    if(session.IsRunning&&car.Driving)wheelRoll[i]+=Vector3.Dot(center-lastWheelCentres[i],direction)/wheelRadii[i]*Mathf.Rad2Deg;
    // The centre is tracked even while not rolling, so resuming does not add a jump.
    lastWheelCentres[i]=center;
    wheelArt[i].position=center;wheelArt[i].rotation=car.transform.rotation*Quaternion.Euler(0,sourceSteer,0)*Quaternion.AngleAxis(wheelRoll[i],Vector3.right);
   }
   // The body leans up to 2.5° against the steering, scaled by speed clamped to 1. Max(1, …) keeps
   // a zero steerDegrees from dividing by zero.
   if(art){float movement=Mathf.Clamp01(Mathf.Abs(car.Speed));art.localRotation=artRotation*Quaternion.Euler(0,0,-steering/steerDegrees*movement*2.5f);art.localPosition=artHome+Vector3.up*(Mathf.Sin(clock*17)*.0012f*movement);}AnimationActive=car.Moving;AnimationProgress=Mathf.Abs(steering)/Mathf.Max(1,steerDegrees);
  }
  /// <summary>
  /// Seconds since leaving the zipline; 10 marks idle, past the 0.3 s landing window.
  /// </summary>
  float landing=10f;
  void TickZipline(float dt){
   if(!zipline||!art||!trolleySource)return;
   bool riding=zipline.Riding;
   if(riding&&!wasRiding){clock=0;landing=10;ActivationCount++;Sound(actionSound);}
   if(!riding&&wasRiding){landing=0;Sound(secondarySound);}landing+=dt;
   // Yaw follows horizontal trolley movement only while riding and only when it moved more than 1
   // mm this frame, so a stationary trolley keeps its heading.
   art.position=trolleySource.position;var delta=Vector3.ProjectOnPlane(trolleySource.position-lastTrolley,Vector3.up);if(riding&&delta.sqrMagnitude>1e-6f)art.rotation=Quaternion.LookRotation(delta);
   // When riding starts, the grip eases in over 0.3 s. After leaving, it falls linearly to 0 over
   // 0.3 s of landing time.
   float gripBlend=riding?Mathf.SmoothStep(0,1,Mathf.Clamp01(clock/.30f)):Mathf.Clamp01(1-landing/.30f);
   // A released grip drops 0.02 and gets a damped bounce, sin(28t)·e^(−14t)·0.004, that dies out
   // within the landing window.
   if(grip){grip.localPosition=gripHome+Vector3.down*((1-gripBlend)*.020f+(riding?0:Mathf.Sin(landing*28)*Mathf.Exp(-landing*14)*.004f));grip.localRotation=gripRotation*Quaternion.Euler(0,0,riding?Mathf.Sin(clock*8)*1.5f:0);}
   // Hands hide once the blend falls to 0.01 or below, and slide up to 0.035 down as it fades.
   for(int i=0;i<hands.Length;i++)if(hands[i]){hands[i].gameObject.SetActive(gripBlend>.01f);hands[i].localPosition=handHomes[i]+Vector3.down*((1-gripBlend)*.035f);}
   AnimationActive=riding||landing<.3f;AnimationProgress=gripBlend;lastTrolley=trolleySource.position;wasRiding=riding;
  }
 }
}
