/*
 * Builds its own UI mesh: either an upward arrow (a dark outline with a white shaft and yellow
 * head) or a rounded rectangle or pill with an optional soft glow, a light border and a fill in
 * the graphic's color. The raycast filter accepts hits only inside the same rounded shape, and
 * never on arrows. pixelScale converts the pixel-based glow width, border and corner radius into
 * rect units.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace SeldeTor.Tutorial
{
    [RequireComponent(typeof(CanvasRenderer))]
    public class TutorialOvalGraphic : MaskableGraphic, ICanvasRaycastFilter
    {
        /// <summary>
        /// arrow replaces the rounded shape and disables hits; pill rounds the ends fully.
        /// </summary>
        public bool arrow; public bool pill; public bool glow = true; public float pulse;
        public float pixelScale = 1f; public float cornerRadiusPixels = 26f;
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear(); var r = rectTransform.rect; float px=Mathf.Max(.01f,pixelScale);
            var dark = new Color(.11f,.12f,.14f,1);
            if(arrow){
                float s=r.width,h=r.height;
                // The dark quad and triangle draw the outline; the white and yellow shapes drawn
                // afterward are smaller, leaving a dark rim.
                Quad(vh,new Rect(r.center.x-s*.13f,r.yMax-h,s*.26f,h*.68f),dark);
                Triangle(vh,new Vector2(r.center.x-s*.48f,r.yMax-h*.34f),new Vector2(r.center.x+s*.48f,r.yMax-h*.34f),new Vector2(r.center.x,r.yMax),dark);
                Quad(vh,new Rect(r.center.x-s*.075f,r.yMax-h*.96f,s*.15f,h*.61f),Color.white);
                Triangle(vh,new Vector2(r.center.x-s*.34f,r.yMax-h*.32f),new Vector2(r.center.x+s*.34f,r.yMax-h*.32f),new Vector2(r.center.x,r.yMax-h*.065f),new Color(1,.84f,.24f,1));
                return;
            }
            // Eight rings, each 1/pixelScale wide, are drawn outermost first. They fade from alpha
            // 0.06 at the shape's edge to 0 at 8/pixelScale outside, following (1 - i/8)^2.
            if(glow)for(int i=7;i>=0;i--){float outer=8f/px*(i+1)/8f,inner=8f/px*i/8f;Ring(vh,Outline(Expand(r,inner)),Outline(Expand(r,outer)),new Color(1,1,1,.06f*Mathf.Pow(1-i/8f,2)),new Color(1,1,1,.06f*Mathf.Pow(1-(i+1)/8f,2)));}
            Polygon(vh,Outline(r),new Color(.74f,.77f,.8f,1));
            // The fill is inset by one pixel so the grey polygon beneath shows as a one-pixel
            // border.
            Polygon(vh,Outline(Expand(r,-1f/px)),color);
        }
        Vector2[] Outline(Rect r)
        {
            // The radius is capped at half the shorter side: a 200×60 rect with pixelScale 1 gets
            // 26, or 30 as a pill.
            var p=new List<Vector2>();float rr=Mathf.Min(pill?r.height*.5f:cornerRadiusPixels/Mathf.Max(.01f,pixelScale),Mathf.Min(r.width,r.height)*.5f);
            // Thirteen points per corner arc, 52 in total, run counterclockwise starting at the
            // top-right corner.
            for(int i=0;i<4;i++)for(int j=0;j<=12;j++){float a=(i*90+j*90/12f)*Mathf.Deg2Rad,cx=i==0||i==3?r.xMax-rr:r.xMin+rr,cy=i<2?r.yMax-rr:r.yMin+rr;p.Add(new Vector2(cx,cy)+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*rr);}
            return p.ToArray();
        }
        public bool IsRaycastLocationValid(Vector2 screenPoint,Camera eventCamera)
        {
            if(arrow)return false;
            if(!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform,screenPoint,eventCamera,out var p))return false;
            var r=rectTransform.rect;if(!r.Contains(p))return false;
            // Uses the same radius rule as Outline, so the hit area matches the drawn shape
            // without the glow.
            float radius=Mathf.Min(pill?r.height*.5f:cornerRadiusPixels/Mathf.Max(.01f,pixelScale),Mathf.Min(r.width,r.height)*.5f);
            // Clamping to the rect shrunk by the radius finds the nearest corner centre; points
            // within the radius of it are inside the rounded shape.
            var c=new Vector2(Mathf.Clamp(p.x,r.xMin+radius,r.xMax-radius),Mathf.Clamp(p.y,r.yMin+radius,r.yMax-radius));
            return (p-c).sqrMagnitude<=radius*radius;
        }
        /// <summary>
        /// Negative amounts shrink the rect; width and height never go below 1.
        /// </summary>
        static Rect Expand(Rect r,float a)=>new Rect(r.xMin-a,r.yMin-a,Mathf.Max(1,r.width+a*2),Mathf.Max(1,r.height+a*2));
        /// <summary>
        /// Joins matching points of two equal-length outlines with two triangles per segment,
        /// wrapping at the end.
        /// </summary>
        static void Ring(VertexHelper vh,Vector2[]a,Vector2[]b,Color ca,Color cb)
        {for(int i=0;i<a.Length;i++){int n=(i+1)%a.Length,v=vh.currentVertCount;vh.AddVert(a[i],ca,Vector2.zero);vh.AddVert(b[i],cb,Vector2.zero);vh.AddVert(b[n],cb,Vector2.zero);vh.AddVert(a[n],ca,Vector2.zero);vh.AddTriangle(v,v+1,v+2);vh.AddTriangle(v,v+2,v+3);} }
        /// <summary>
        /// Builds a fan from the centroid, which fills convex outlines such as these correctly.
        /// </summary>
        static void Polygon(VertexHelper vh,Vector2[] points,Color tint)
        {Vector2 c=Vector2.zero;foreach(var p in points)c+=p;c/=points.Length;int v=vh.currentVertCount;vh.AddVert(c,tint,Vector2.zero);foreach(var p in points)vh.AddVert(p,tint,Vector2.zero);for(int i=0;i<points.Length;i++)vh.AddTriangle(v,v+1+i,v+1+(i+1)%points.Length);}
        static void Quad(VertexHelper vh,Rect r,Color tint)=>Polygon(vh,new[]{new Vector2(r.xMin,r.yMin),new Vector2(r.xMax,r.yMin),new Vector2(r.xMax,r.yMax),new Vector2(r.xMin,r.yMax)},tint);
        static void Triangle(VertexHelper vh,Vector2 a,Vector2 b,Vector2 c,Color tint){int v=vh.currentVertCount;vh.AddVert(a,tint,Vector2.zero);vh.AddVert(b,tint,Vector2.zero);vh.AddVert(c,tint,Vector2.zero);vh.AddTriangle(v,v+1,v+2);}
    }
}
