// Stand-in for the host program's general libraries (ILVSLib, ILStandardLIB, notifications, settings, units, licensing,
// app services and the rebar/shape library): plain helpers with the behaviour their callers need.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace ILVSLib
{
    public static class ilLIB
    {
        public static Guid o2g(this object o) => o == null || o == DBNull.Value ? Guid.Empty : o is Guid g ? g : Guid.TryParse(o.ToString(), out g) ? g : Guid.Empty;
        public static double o2d(this object o) => o == null || o == DBNull.Value ? 0 : o is string s ? s.s2d() : Convert.ToDouble(o, CultureInfo.InvariantCulture);
        public static int o2i(this object o, int def = 0) => ToInt(o, def);
        public static int ToInt(this object o, int def)
        {
            if (o == null || o == DBNull.Value) return def;
            if (o is IConvertible && !(o is string)) return Convert.ToInt32(o);
            return int.TryParse(o.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : def;
        }
        public static bool IsZero(this double d) => Math.Abs(d) < 1e-9;
        public static double s2d(this string s) => double.TryParse(Num2Calc(s ?? ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        public static string ToStr(this double d) => d.ToString(CultureInfo.InvariantCulture);
        // Calculation form uses '.' as decimal separator; view form uses the current culture's separator.
        public static string Num2Calc(this string s) => s.Replace(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
        public static string Num2View(this string s) => s.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
        public static string Func2Calc(string s) => Num2Calc(s);
        public static string Func2View(string s) => Num2View(s);
        public static bool IsGuid(string s) => Guid.TryParse(s, out _);
        public static Guid GetGuid(object o) => o2g(o);
        public static bool IsInteger(string s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
        public static void ThrowExceptionSNH(string msg) => throw new InvalidOperationException(msg);
        public static void MessageException(string msg) => throw new ApplicationException(msg);
        public static void MessageExceptionRsrc(string key) => throw new ApplicationException(ILStandardLIB.ilStandardLIB.RsrcMngr.rsrcGetMessage(key));
    }

    public class ilNameValue
    {
        public string Name { get; set; }
        public double Value { get; set; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class LocalizedDescriptionAttribute : Attribute
    {
        public LocalizedDescriptionAttribute(Type type, string key) { Key = key; }
        public string Key { get; }
    }

    public enum ProjectViewNotificationCode { FocusTreeNodeTo, RefreshPrjViews, EditReQuantityElmnt_ShapeDeletedByUser, MsrmntElmntUpdated }

    public class ProjectViewNotificationMessage
    {
        public ProjectViewNotificationMessage(ProjectViewNotificationCode code, Guid projId, object info) { Code = code; ProjId = projId; Info = info; }
        public ProjectViewNotificationCode Code { get; }
        public Guid ProjId { get; }
        public object Info { get; }
    }

    public class pncFocusNodeInfo { public Guid FocusToNodeId { get; set; } }
    public class pncRefreshViewsInfo { public bool IsRebars { get; set; } }
}

namespace ILVSLib.Notifications
{
    public static class NotificationsManager
    {
        public static event Action<ProjectViewNotificationMessage> Notified;
        public static void SendNotification(ProjectViewNotificationMessage msg) => Notified?.Invoke(msg);
    }
}

namespace ILStandardLIB
{
    public class ilStandardLIB
    {
        public class ResourceManager
        {
            // No message texts are held: the key is the message.
            public string rsrcGetMessage(string key) => key;
        }
        public static ResourceManager RsrcMngr { get; } = new ResourceManager();
        public static string ApplicationFolder => AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');

        public static T ObjectToEnum<T>(object o) where T : struct
            => o is T t ? t : o is string s ? (T)Enum.Parse(typeof(T), s, true) : (T)Enum.ToObject(typeof(T), o);

        /// <summary>Returns the text before the first token and leaves the rest after it in s.</summary>
        public static string StrUpToToken(ref string s, string token)
        {
            int i = s.IndexOf(token, StringComparison.Ordinal);
            string head = i < 0 ? s : s.Substring(0, i);
            s = i < 0 ? "" : s.Substring(i + token.Length);
            return head;
        }
    }

    public class ilAppSettings
    {
        public static ilAppSettings AppSettings { get; } = new ilAppSettings();
        public double CellMargin { get; set; } = 0.1;
        public double RebarElmntLabelScale { get; set; } = 0.2;      // m
        public double RebarElmntDimTextHeight { get; set; } = 0.05;  // m
        public double ShapeWidth { get; set; } = 3.2;
        public double ShapeHeight { get; set; } = 0.72;
    }

    /// <summary>Unit aliases with their size in metres.</summary>
    public class UnitAliases
    {
        public Dictionary<string, double> Metres { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) { { "m", 1 }, { "cm", 0.01 }, { "mm", 0.001 } };
    }

    public static class UnitsLIB
    {
        /// <summary>The factor that turns a value in unit "from" into unit "to".</summary>
        public static double UnitToUnitCoef(this UnitAliases ua, string from, string to) => ua.Metres[from] / ua.Metres[to];
        public static double GetDefaultBlockMarkSize(string drngUnit) => Math.Round(0.1 * bririzoServices.BririzoAppServices.Lib.UnitAliases.UnitToUnitCoef("m", drngUnit), 6);
    }
}

namespace ILStandardLIB.LanguageResources
{
    internal class LanguageResources { }
}

namespace Licensing
{
    /// <summary>The licence server stand-in: every feature is refused.</summary>
    public static class LicenseController
    {
        public static readonly string dwg = "dwg";
        public static bool FeatureSupported(object feature) => false;
    }
}

namespace MainOps
{
    public static class MainFrmOperations
    {
        /// <summary>The WBS item the main frame gives new rebar elements.</summary>
        public static Guid RebarElmntNewWBSId { get; set; }
    }
}

namespace Activatar
{
    public enum lncModules { Measurements }
}

namespace bririzoServices
{
    /// <summary>The host's library: rebar sizes (RSCode, RSWeight in kg/m), shapes (ShpId, ShpFigure drawing bytes), units.</summary>
    public class AppLibrary
    {
        public DataTable RebarSizes { get; } = new DataTable("RebarSizes") { Columns = { { "RSCode", typeof(string) }, { "RSWeight", typeof(double) } } };
        public DataTable Shapes { get; } = new DataTable("Shapes") { Columns = { { "ShpId", typeof(Guid) }, { "ShpFigure", typeof(byte[]) } } };
        public ILStandardLIB.UnitAliases UnitAliases { get; } = new ILStandardLIB.UnitAliases();
    }

    public static class BririzoAppServices
    {
        public static AppLibrary Lib { get; set; } = new AppLibrary();
    }
}

namespace bririzoLibrary
{
    public interface ILibShapeParameter { int Type { get; } string Code { get; } double Value { get; } }
    public interface ILibShapeFormula { string Code { get; } string Descr { get; } string Formula { get; } }
    public interface ILibShape { Guid ShpId { get; } IEnumerable<ILibShapeParameter> Parameters { get; } IEnumerable<ILibShapeFormula> Formulae { get; } }

    public class LibShapeParameter : ILibShapeParameter
    {
        public int Type { get; set; }
        public string Code { get; set; }
        public double Value { get; set; }
    }

    public class LibShapeFormula : ILibShapeFormula
    {
        public string Code { get; set; }
        public string Descr { get; set; }
        public string Formula { get; set; }
    }

    /// <summary>A library shape; its drawing is the row of Lib.Shapes with its ShpId, held in the block LibShpLeading + ShpId.</summary>
    public class LibShape : ILibShape
    {
        public static string LibShpLeading = "LibShp_";
        public Guid ShpId { get; set; }
        public List<LibShapeParameter> Parameters { get; } = new List<LibShapeParameter>();
        public List<LibShapeFormula> Formulae { get; } = new List<LibShapeFormula>();
        IEnumerable<ILibShapeParameter> ILibShape.Parameters => Parameters;
        IEnumerable<ILibShapeFormula> ILibShape.Formulae => Formulae;
    }

    public static class LibData
    {
        /// <summary>Code of the formula that gives a library shape's length.</summary>
        public const string ShapeFormulaLenCode = "LEN";
    }
}
