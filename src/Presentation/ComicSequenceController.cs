/*
 * Shows a comic as a full-screen modal and reveals its panels one click or key press at a time.
 * The intro has nine steps over two pages of four panels, and the ending has four steps on one
 * page. Begin checks the wired references, preloads the first page hidden, and fades in the modal
 * with the first panel. Each accepted advance is counted and played by one coroutine at a time, so
 * presses made during a fade queue up and FinishTransition replays them. The advance after the
 * last step fades the modal out and fires BlockingChanged, SequenceCompleted and the callback,
 * while CancelImmediate hides without those completion events.
 */
using System; using System.Collections; using UnityEngine; using UnityEngine.EventSystems; using UnityEngine.InputSystem; using UnityEngine.UI;
namespace SeldeTor.Presentation { [DisallowMultipleComponent] public sealed class ComicSequenceController:MonoBehaviour,IPointerClickHandler{
 [Serializable]public sealed class PanelView{public RectTransform root;public CanvasGroup fade;public Image art;}
 public enum SequenceKind{Intro,Ending} public SequenceKind Kind{get;private set;} public SequenceKind CurrentSequence=>Kind;public bool IsShowing{get;private set;} public bool IsTransitioning=>busy;public event Action<bool> BlockingChanged;public event Action<SequenceKind> SequenceCompleted; public int Page=>currentPage; public int RevealedStep=>currentStep; public PanelView[] PanelViews=>panels;
 public int CurrentStep=>currentStep;public int CurrentPage=>currentPage;public int PendingAdvances=>acceptedAdvances-processedAdvances;public int AcceptedAdvances=>acceptedAdvances;public int ProcessedAdvances=>processedAdvances;public string CurrentArtName=>IsShowing?Art[currentStep].name:string.Empty;
 [SerializeField]Sprite[] introArt=new Sprite[9];[SerializeField]Sprite[] endingArt=new Sprite[4];[SerializeField]PanelView[] panels=new PanelView[4];[SerializeField,Min(0.01f)]float enterFade=.32f,panelFade=.28f,pageFade=.22f,exitFade=.32f;[SerializeField,Min(0)]float readableHold=.12f;[SerializeField]Image inputShield;[SerializeField]CanvasGroup modal,page;[SerializeField]RectTransform safeArea,stage;[SerializeField]Text advanceHint;[SerializeField]Image[] progressDots;
 /// <summary>
 /// Intro steps 0–3 fill page 0, step 4 reuses slot 3 of page 0, and steps 5–8 fill page 1; ending
 /// step n is slot n on its only page.
 /// </summary>
 static readonly int[] IntroPage={0,0,0,0,0,1,1,1,1},IntroSlot={0,1,2,3,3,0,1,2,3};Sprite[] Art=>Kind==SequenceKind.Intro?introArt:endingArt;int StepCount=>Kind==SequenceKind.Intro?9:4;int PageOf(int step)=>Kind==SequenceKind.Intro?IntroPage[step]:0;int SlotOf(int step)=>Kind==SequenceKind.Intro?IntroSlot[step]:step;
 /// <summary>
 /// openedFrame holds the frame Begin ran in, so input from that same frame is not taken as an
 /// advance; acceptedAdvances minus processedAdvances counts advances not yet played.
 /// </summary>
 int currentStep=-1,currentPage=-1,acceptedAdvances,processedAdvances,openedFrame;bool busy;Action completed;Coroutine transition;GameObject previousSelection;Rect lastSafe;Vector2 lastScreen;
 /// <summary>
 /// Throws while visible; otherwise replaces every reference and ends hidden.
 /// </summary>
 public void Configure(Image blocker,CanvasGroup modalGroup,CanvasGroup pageGroup,RectTransform safeRect,RectTransform stageRect,PanelView[] panelViews,Text hint,Image[] dots,Sprite[] introTextures,Sprite[] endingTextures){if(IsShowing)throw new InvalidOperationException("Cannot reconfigure a visible comic.");inputShield=blocker;modal=modalGroup;page=pageGroup;safeArea=safeRect;stage=stageRect;panels=panelViews;advanceHint=hint;progressDots=dots;introArt=introTextures;endingArt=endingTextures;HideView();}
 void Awake()=>HideView();void OnDisable()=>CancelImmediate();
 public bool BeginIntro(Action onCompleted=null)=>Begin(SequenceKind.Intro,onCompleted);public bool BeginEnding(Action onCompleted=null)=>Begin(SequenceKind.Ending,onCompleted);
 /// <summary>
 /// Returns false without change when already showing or inactive. SetPage(0) loads the whole first
 /// page at alpha 0, so panels appear only as steps reveal them. The IsShowing check after
 /// BlockingChanged covers a handler that cancels the comic synchronously.
 /// </summary>
 bool Begin(SequenceKind kind,Action onCompleted){if(IsShowing||!isActiveAndEnabled)return false;ValidateView(kind);Kind=kind;completed=onCompleted;currentStep=0;currentPage=0;acceptedAdvances=processedAdvances=0;openedFrame=Time.frameCount;IsShowing=true;busy=true; if(EventSystem.current){previousSelection=EventSystem.current.currentSelectedGameObject;EventSystem.current.SetSelectedGameObject(null);}modal.gameObject.SetActive(true);modal.alpha=0;inputShield.gameObject.SetActive(true);modal.blocksRaycasts=modal.interactable=true;page.alpha=1;SetPage(0);panels[0].fade.alpha=0;UpdateSafeArea(true);RefreshProgress();BlockingChanged?.Invoke(true);if(IsShowing)transition=StartCoroutine(Enter());return true;}
 void ValidateView(SequenceKind kind){if(!inputShield||!modal||!page||!safeArea||!stage||panels==null||panels.Length!=4)throw new InvalidOperationException("ComicSequenceController requires the builder's modal and four panel views.");foreach(var f in panels)if(f==null||!f.root||!f.fade||!f.art)throw new InvalidOperationException("Comic panel references are incomplete.");var a=kind==SequenceKind.Intro?introArt:endingArt;if(a==null||a.Length!=(kind==SequenceKind.Intro?9:4))throw new InvalidOperationException("Comic source count is incorrect.");foreach(var s in a)if(!s)throw new InvalidOperationException("An original comic texture is missing.");}
 /// <summary>
 /// Modal and first panel share one loop of the longer duration but each uses its own fade time;
 /// with 0.32 and 0.28, the panel is full at 0.28 s while the modal is still fading.
 /// </summary>
 IEnumerator Enter(){float e=0,d=Mathf.Max(enterFade,panelFade);while(e<d){e+=Time.unscaledDeltaTime;modal.alpha=Ease(e/enterFade);panels[0].fade.alpha=Ease(e/panelFade);yield return null;}modal.alpha=panels[0].fade.alpha=1;yield return Hold();FinishTransition();}
 /// <summary>
 /// Key releases, not presses, advance, and never in the opening frame.
 /// </summary>
 void Update(){if(!IsShowing)return;UpdateSafeArea(false);if(Time.frameCount!=openedFrame&&Keyboard.current!=null&&(Keyboard.current.spaceKey.wasReleasedThisFrame||Keyboard.current.enterKey.wasReleasedThisFrame))Advance();}
 /// <summary>
 /// Left clicks are consumed even in the opening frame, but only count as advances afterwards.
 /// </summary>
 public void OnPointerClick(PointerEventData data){if(!IsShowing||data.button!=PointerEventData.InputButton.Left)return;data.Use();if(Time.frameCount!=openedFrame)Advance();}
 public void Advance()=>TryAdvance();
 /// <summary>
 /// Acceptance stops at StepCount: one advance per step after the first plus the closing advance, 8
 /// + 1 = 9 for the intro; later input returns false.
 /// </summary>
 public bool TryAdvance(){if(!IsShowing||acceptedAdvances>=StepCount)return false;acceptedAdvances++;if(!busy)BeginNextTransition();return true;}
 void BeginNextTransition(){if(!IsShowing||busy||PendingAdvances<=0)return;busy=true;processedAdvances++;transition=StartCoroutine(AdvanceOne());}
 /// <summary>
 /// From the last step, the advance closes: after the fade it waits until no mouse, touch, Space or
 /// Enter is held, plus one frame, before hiding. A page change fades the page group out, loads the
 /// new page hidden and shows the group again before the panel fades in. Intro step 4 swaps slot
 /// 3's art at full alpha with no fade.
 /// </summary>
 IEnumerator AdvanceOne(){if(currentStep==StepCount-1){yield return Fade(modal,0,exitFade);while(AnyAdvanceControlHeld())yield return null;yield return null;FinishSequence();yield break;}int next=currentStep+1,nextPage=PageOf(next),slot=SlotOf(next);if(nextPage!=currentPage){yield return Fade(page,0,pageFade);currentPage=nextPage;SetPage(nextPage);page.alpha=1;}currentStep=next;panels[slot].art.sprite=Art[next];LayoutPanels();if(Kind==SequenceKind.Intro&&next==4)panels[slot].fade.alpha=1;else{panels[slot].fade.alpha=0;yield return Fade(panels[slot].fade,1,panelFade);}RefreshProgress();yield return Hold();FinishTransition();}
 /// <summary>
 /// Chains the next queued advance, so input given during a fade is not lost.
 /// </summary>
 void FinishTransition(){busy=false;transition=null;if(IsShowing&&PendingAdvances>0)BeginNextTransition();}
 /// <summary>
 /// Unscaled time keeps holds and fades running when Time.timeScale is 0.
 /// </summary>
 IEnumerator Hold(){float e=0;while(e<readableHold){e+=Time.unscaledDeltaTime;yield return null;}}
 /// <summary>
 /// Smoothstep on a clamped t: 0.25 gives 0.15625, 0.5 gives 0.5.
 /// </summary>
 static float Ease(float t){t=Mathf.Clamp01(t);return t*t*(3-2*t);}
 /// <summary>
 /// Starts from the group's current alpha; duration is floored at 0.001 to avoid dividing by zero,
 /// and the target is set exactly at the end.
 /// </summary>
 static IEnumerator Fade(CanvasGroup group,float to,float duration){float from=group.alpha,e=0;while(e<duration){e+=Time.unscaledDeltaTime;group.alpha=Mathf.Lerp(from,to,Ease(e/Mathf.Max(.001f,duration)));yield return null;}group.alpha=to;}
 static bool AnyAdvanceControlHeld()=>Mouse.current!=null&&Mouse.current.leftButton.isPressed||Touchscreen.current!=null&&Touchscreen.current.primaryTouch.press.isPressed||Keyboard.current!=null&&(Keyboard.current.spaceKey.isPressed||Keyboard.current.enterKey.isPressed);
 /// <summary>
 /// Callback and kind are captured before state is cleared, and IsShowing is already false, so
 /// listeners may start another sequence.
 /// </summary>
 void FinishSequence(){var callback=completed;var finished=Kind;completed=null;IsShowing=false;busy=false;transition=null;HideView();RestoreSelection();BlockingChanged?.Invoke(false);SequenceCompleted?.Invoke(finished);callback?.Invoke();}
 /// <summary>
 /// Hides at once without SequenceCompleted or the callback; BlockingChanged(false) fires only if
 /// the comic was visible.
 /// </summary>
 public void CancelImmediate(){if(transition!=null)StopCoroutine(transition);bool wasShowing=IsShowing;transition=null;completed=null;IsShowing=false;busy=false;acceptedAdvances=processedAdvances=0;currentStep=currentPage=-1;HideView();RestoreSelection();if(wasShowing)BlockingChanged?.Invoke(false);}
 /// <summary>
 /// The modal's GameObject is deactivated only when it is not this component's own object, since
 /// that would disable the controller.
 /// </summary>
 void HideView(){if(inputShield)inputShield.gameObject.SetActive(false);if(modal){modal.alpha=0;modal.blocksRaycasts=modal.interactable=false;if(modal.gameObject!=gameObject)modal.gameObject.SetActive(false);}}
 /// <summary>
 /// Restores the earlier selection only if it is still active and nothing else was selected
 /// meanwhile.
 /// </summary>
 void RestoreSelection(){if(EventSystem.current&&previousSelection&&previousSelection.activeInHierarchy&&EventSystem.current.currentSelectedGameObject==null)EventSystem.current.SetSelectedGameObject(previousSelection);previousSelection=null;}
 /// <summary>
 /// Intro page 1 loads sprites 5–8 into slots 0–3; the ending ignores pageIndex. Every slot is
 /// reset to alpha 0.
 /// </summary>
 void SetPage(int pageIndex){for(int i=0;i<4;i++){int source=Kind==SequenceKind.Ending?i:pageIndex==0?i:i+5;panels[i].art.sprite=Art[source];panels[i].fade.alpha=0;}LayoutPanels();}
 /// <summary>
 /// Shows one dot per step, 16 units apart around the centre (four steps give −24, −8, 8, 24), lit
 /// up to the current step.
 /// </summary>
 void RefreshProgress(){if(advanceHint)advanceHint.text="ЛКМ / Space — дальше";if(progressDots==null)return;for(int i=0;i<progressDots.Length;i++)if(progressDots[i]){progressDots[i].gameObject.SetActive(i<StepCount);progressDots[i].rectTransform.anchoredPosition=new Vector2((i-(StepCount-1)*.5f)*16,0);progressDots[i].color=i<=currentStep?new Color(.7f,.83f,.81f,.95f):new Color(.53f,.64f,.63f,.25f);}}
 /// <summary>
 /// Converts the pixel safe area to normalised anchors, working only when forced or when the screen
 /// or safe area changed; a 1920-wide screen with safe x 60–1860 gives anchors 0.03125 to 0.96875.
 /// </summary>
 void UpdateSafeArea(bool force){var s=new Vector2(Screen.width,Screen.height);var r=Screen.safeArea;if(!force&&s==lastScreen&&r==lastSafe)return;lastScreen=s;lastSafe=r;safeArea.anchorMin=new Vector2(r.xMin/Mathf.Max(1,s.x),r.yMin/Mathf.Max(1,s.y));safeArea.anchorMax=new Vector2(r.xMax/Mathf.Max(1,s.x),r.yMax/Mathf.Max(1,s.y));safeArea.offsetMin=safeArea.offsetMax=Vector2.zero;Canvas.ForceUpdateCanvases();LayoutPanels();}
 /// <summary>
 /// The ending uses one row of four when the stage is at least 1.5 times wider than tall, else a
 /// 2×2 grid; 1600×900 gives gap 24 and slots 382×900. Intro page 0 is then laid out again: a
 /// shared art width sa is chosen so two columns fit the width and the top row (aspect of sprite 0)
 /// plus the bottom row (aspect of sprite 2) fit the height.
 /// </summary>
 void LayoutPanels(){if(!stage||panels==null||panels.Length!=4)return;float w=Mathf.Max(80,stage.rect.width),h=Mathf.Max(80,stage.rect.height),gap=Mathf.Min(24,Mathf.Min(w,h)*.04f),border=4;bool wide=Kind==SequenceKind.Ending&&w/h>=1.5f;int cols=wide?4:2,rows=wide?1:2;Vector2 slot=new Vector2((w-gap*(cols-1))/cols,(h-gap*(rows-1))/rows);for(int i=0;i<4;i++){Vector2 c=new Vector2(-w*.5f+slot.x*.5f+i%cols*(slot.x+gap),h*.5f-slot.y*.5f-i/cols*(slot.y+gap));Fit(panels[i],c,slot,border);} if(Kind==SequenceKind.Intro&&currentPage==0){var topRect=introArt[0].rect;var bottomRect=introArt[2].rect;float sa=Mathf.Min((w-gap)/2-border*2,(h-gap-border*4)/(topRect.height/topRect.width+bottomRect.height/bottomRect.width)),tAll=sa*topRect.height/topRect.width+border*2,tBot=sa*bottomRect.height/bottomRect.width+border*2,cell=tAll+gap+tBot,x=(sa+border*2+gap)*.5f;for(int i=0;i<4;i++)Fit(panels[i],new Vector2(i%2==0?-x:x,i<2?(cell-tAll)*.5f:-((cell-tBot)*.5f)),new Vector2(sa+border*2,i<2?tAll:tBot),border);} }
 /// <summary>
 /// Fits the sprite's aspect inside the slot less the border: 382×900 with border 4 and aspect 1.5
 /// gives art width min(374, 1338) = 374 and a 382×257.33 frame. Does nothing when the panel has no
 /// sprite.
 /// </summary>
 static void Fit(PanelView panel,Vector2 centre,Vector2 available,float border){var s=panel.art.sprite;if(!s)return;float ar=s.rect.width/s.rect.height,tw=Mathf.Min(available.x-border*2,(available.y-border*2)*ar);var r=panel.root;r.anchorMin=r.anchorMax=new Vector2(.5f,.5f);panel.root.pivot=new Vector2(.5f,.5f);panel.root.anchoredPosition=centre;panel.root.sizeDelta=new Vector2(tw+border*2,tw/ar+border*2);var art=panel.art.rectTransform;art.anchorMin=Vector2.zero;art.anchorMax=Vector2.one;art.offsetMin=Vector2.one*border;art.offsetMax=Vector2.one*-border;panel.art.type=Image.Type.Simple;panel.art.preserveAspect=true;panel.art.color=Color.white;}
}
}
