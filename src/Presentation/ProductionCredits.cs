/*
 * Shows a credits toggle button and an attribution panel through IMGUI, but only while a session
 * is assigned and not running. OnGUI owns the expanded flag: the corner button flips it, the close
 * button clears it, and it is forced false whenever the session is missing or running. LateUpdate
 * reads the same flag to hide the menu overlay while the panel is open. OnDisable shows the
 * overlay again when the session is not running. Each OnGUI pass saves the skin font, colours and
 * matrix and puts them back before returning.
 */
using UnityEngine;
namespace SeldeTor.Presentation{
 /// <summary>
 /// True only while the attribution panel is open; OnGUI writes it and LateUpdate reads it to
 /// decide whether the menu overlay is visible.
 /// </summary>
 public sealed class ProductionCredits:MonoBehaviour{[SerializeField]GameSession session;[SerializeField]GameObject menuOverlay;public Font roomFont;bool expanded;
 void LateUpdate(){if(menuOverlay&&session&&!session.IsRunning) menuOverlay.SetActive(!expanded);} void OnDisable(){if(menuOverlay&&session) menuOverlay.SetActive(!session.IsRunning);}
 /// <summary>
 /// Layout uses a virtual screen about 900 units tall: s is height/900 clamped to 0.7–1.5, so a
 /// 1080-pixel screen gives s = 1.2. W and H are the scaled width and height, and the button sits
 /// 20 units from the right edge and 14 from the bottom. The collapsed branch restores all four
 /// saved GUI settings before it returns early.
 /// </summary>
 void OnGUI(){if(!session||session.IsRunning){expanded=false;return;} var oldFont=GUI.skin.font;var oldContent=GUI.contentColor;var oldBackground=GUI.backgroundColor;if(roomFont) GUI.skin.font=roomFont;GUI.contentColor=new Color(.92f,.96f,.94f);GUI.backgroundColor=new Color(.12f,.23f,.25f,.85f); float s=Mathf.Clamp(Screen.height/900f,.7f,1.5f);var oldMatrix=GUI.matrix;GUI.matrix=Matrix4x4.Scale(Vector3.one*s);float W=Screen.width/s,H=Screen.height/s; if(GUI.Button(new Rect(W-195,H-42,175,28),"Авторы / Credits")) expanded=!expanded; if(!expanded){GUI.matrix=oldMatrix;GUI.skin.font=oldFont;GUI.contentColor=oldContent;GUI.backgroundColor=oldBackground;return;}
 // Centres a 700×510 panel in virtual space and fills it with an almost opaque dark colour by
 // tinting the white texture through GUI.color, which is restored right after.
 var panel=new Rect((W-700)/2,(H-510)/2,700,510);var oldColor=GUI.color;GUI.color=new Color(.035f,.055f,.06f,1);GUI.DrawTexture(panel,Texture2D.whiteTexture);GUI.color=oldColor;
 GUILayout.BeginArea(new Rect(panel.x+24,panel.y+20,652,470));GUILayout.Label("НЕ ДАЙ ПОГАСНУТЬ — АВТОРЫ",new GUIStyle(GUI.skin.label){fontSize=21,fontStyle=FontStyle.Bold});GUILayout.Space(15); GUILayout.Label("Toon Cat FREE — Omabuarts Studio\nCreative Commons Attribution 4.0 (CC BY 4.0)\nSelected model UID: b2bd1ee7858444bda366110a2d960386",new GUIStyle(GUI.skin.label){fontSize=16,wordWrap=true});
 if(GUILayout.Button("Модель и автор на Sketchfab"))Application.OpenURL("https://sketchfab.com/3d-models/toon-cat-free-b2bd1ee7858444bda366110a2d960386");if(GUILayout.Button("Лицензия CC BY 4.0"))Application.OpenURL("https://creativecommons.org/licenses/by/4.0/");
 GUILayout.Label("Публичная CC-копия того же UID: Allen Institute for AI / Objaverse.\nИзменения: нормализация масштаба и осей, материалы URP, новые костные анимации. Исходный авторский ZIP не получен.",new GUIStyle(GUI.skin.label){fontSize=14,wordWrap=true});
 GUILayout.Space(16);GUILayout.Label("Окружение: Kay Lousberg — KayKit Furniture Bits / Holiday Bits (CC0).\nПредметы: Kenney — Toy Car / Castle / Furniture / Food Kit (CC0).\nЗвуки предметов: подборка пользователя, Zvukogram (ссылки в RoomRefreshRequest).\nМузыка: Claude Debussy — The Little Shepherd, предоставленный пользователем файл.\nМяуканье: OpenGameArt (CC0); шаги: Kenney (CC0).\nФотографии кота: пользователь. Шрифты: Cormorant/Noto Sans (OFL).",new GUIStyle(GUI.skin.label){fontSize=14,wordWrap=true});
 // Closing clears the flag for the next frame; the saved matrix, font and colours are then
 // restored as in the collapsed branch.
 GUILayout.Space(18);if(GUILayout.Button("Закрыть",GUILayout.Height(30)))expanded=false;GUILayout.EndArea();GUI.matrix=oldMatrix;GUI.skin.font=oldFont;GUI.contentColor=oldContent;GUI.backgroundColor=oldBackground;}}}
