/*
 * Redraws registered entities with a stored true color and line weight, and gives entities also
 * listed in Solid the Continuous linetype. Other code fills the shared static Map, Solid and
 * Continuous. IsApplicable limits the overrule to entities found in Map.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;

namespace JieHu
{
    /// 按登记的颜色、线宽着色；登记为实线的改用连续线型
    internal class ColorOverrule : DrawableOverrule
    {
        public static Dictionary<ObjectId, (EntityColor, LineWeight)> Map = new();
        public static HashSet<ObjectId> Solid = new();
        public static ObjectId Continuous;

        public override bool IsApplicable(Autodesk.AutoCAD.Runtime.RXObject o) =>
            o is Entity e && Map.ContainsKey(e.ObjectId);

        public override int SetAttributes(Drawable d, DrawableTraits t)
        {
            // Base traits are set first so the overrides below replace them.
            var c = base.SetAttributes(d, t);
            if (d is Entity e && Map.TryGetValue(e.ObjectId, out var r))
            {
                t.TrueColor = r.Item1;
                t.LineWeight = r.Item2;
                if (!Continuous.IsNull && Solid.Contains(e.ObjectId))
                    t.LineType = Continuous;
            }
            return c;
        }
    }
}
