/*
 * Drives the host design application over COM automation: every request passed to Execute is
 * queued to one dedicated STA thread, which runs Dispatch and completes a task with the result or
 * a translated error. App binds lazily to the running instance and checks it against the process
 * id and major version given at construction. After any COM failure the binding is dropped, so the
 * next call reconnects. Fonts fills the face and family caches that Face, SetFont, Ps and DocFonts
 * read. Trial mode wraps each preview in one command group, so Apply or TrialEnd can roll it back
 * with a single Undo, but only on the document recorded when the preview was made.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CSharp.RuntimeBinder;

namespace RalvoVel {
  // 字迹 CorelDRAW 版宿主：CorelDRAW 2018（版本 20）起支持。
  // 脚本接口走 COM IDispatch，所有调用在一条 STA 线程上串行执行。
  public sealed class CdrHost {
    /// <summary>
    /// Shape Type codes: Collect descends only into the group code and collects only the text code.
    /// </summary>
    const int TextShape = 6, GroupShape = 7;
    readonly int major;
    readonly int parent;
    object app;
    /// <summary>
    /// faces is keyed by exact face name (ordinal, case-sensitive) and byFamily by lower-cased
    /// family; both stay null until Fonts runs and are rebuilt together.
    /// </summary>
    Dictionary<string, CdrFace> faces;
    Dictionary<string, List<CdrFace>> byFamily;
    /// <summary>
    /// Per-family cache of the chosen char set, where 0 means none; it is case-insensitive so
    /// differently cased family names share one entry, and it is never cleared.
    /// </summary>
    readonly Dictionary<string, int> charSet = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    static readonly int[] CjkSets = { 134, 136, 128, 129 }; // 简中→繁中→日文→韩文，都不支持就是 0（不设 CharSet）
    // CDR Style 值 → 字重
    static readonly int[] StyleWeight = { 400, 700, 400, 700, 100, 100, 200, 200, 500, 500, 600, 600, 800, 800, 900, 900, 300, 300 };

    /// <summary>
    /// Set only on the worker thread by TrialStart, Apply's callers and TrialEnd; volatile so other
    /// threads reading this public flag see the latest value.
    /// </summary>
    public volatile bool TrialOn;
    bool trialApplied;   // 试字当前有没有作用在文档上
    string trialDoc;     // 试字所在的那份文档

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

    /// <summary>
    /// Unbounded queue drained by the single worker thread; actions run strictly in the order
    /// Execute added them.
    /// </summary>
    readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

    /// <summary>
    /// Range is either the selected span of an editing text frame or its whole story; Shape is the
    /// text shape that owns it.
    /// </summary>
    sealed class Target {
      public object Range;
      public object Shape;
    }

    /// <summary>
    /// The major version comes from the host executable's file version info, so host must be a
    /// readable file path; versions below 20 are rejected before any thread starts.
    /// </summary>
    public CdrHost(string host, int parentPid) {
      major = FileVersionInfo.GetVersionInfo(host).FileMajorPart;
      parent = parentPid;
      if (major < 20) throw new Exception("字迹 CorelDRAW 版支持 CorelDRAW 2018（20）及以上版本。");
      // Background thread, so it does not keep the process alive; every COM object is created and
      // touched only here because all calls come through the queue.
      var t = new Thread(() => { foreach (var a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true, Name = "CorelDRAW" };
      t.SetApartmentState(ApartmentState.STA); t.Start();
    }

    /// <summary>
    /// Returns at once; if a COM failure occurs, app is cleared before the task faults, so the next
    /// queued call reconnects through App.
    /// </summary>
    public Task<object> Execute(string action, Dictionary<string, object> p) {
      var done = new TaskCompletionSource<object>();
      queue.Add(() => {
        try { done.SetResult(Dispatch(action, p)); }
        catch (Exception ex) { if (ex is COMException || ex is InvalidComObjectException) app = null; done.SetException(Friendly(ex)); }
      });
      return done.Task;
    }

    /// <summary>
    /// ErrorCode is a signed HRESULT, hence the uint cast; known codes map to a busy or a
    /// disconnected message, other COM errors get a generic one, and non-COM exceptions pass
    /// through unchanged.
    /// </summary>
    static Exception Friendly(Exception ex) {
      if (ex is RuntimeBinderException) return new Exception("CorelDRAW 不支持这个操作（" + ex.Message + "）。");
      var ce = ex as COMException;
      if (ce != null) {
        uint code = (uint)ce.ErrorCode;
        if (code == 0x80010001 || code == 0x8001010A) return new Exception("CorelDRAW 正忙（可能有对话框没关），请先完成当前操作再试。");
        if (code == 0x800706BA || code == 0x80010108) return new Exception("与 CorelDRAW 的连接断了，请重新打开字迹。");
        return new Exception("CorelDRAW 操作失败：" + ce.Message);
      }
      return ex;
    }

    /// <summary>
    /// A missing key or null value gives ""; Bool is true only for an actual boolean true, so the
    /// string "true" counts as false.
    /// </summary>
    static string Str(Dictionary<string, object> p, string k) { object v; return p.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }
    static bool Bool(Dictionary<string, object> p, string k) { object v; return p.TryGetValue(k, out v) && v is bool && (bool)v; }

    /// <summary>
    /// "version" yields text such as "20.1"; an unknown action throws, which Execute turns into a
    /// faulted task.
    /// </summary>
    object Dispatch(string action, Dictionary<string, object> p) {
      switch (action) {
        case "version":
          dynamic v = App(); return ((int)v.VersionMajor).ToString() + "." + ((int)v.VersionMinor).ToString();
        case "fonts": return Fonts();
        case "apply": return Apply(Str(p, "ps"), Bool(p, "trial"));
        case "trialStart": return TrialStart();
        case "trialEnd": return TrialEnd(Bool(p, "keep"));
        case "docFonts": return DocFonts();
        case "docKey": return DocKey();
      }
      throw new Exception("未知操作：" + action);
    }

    // 拿到可用的 Application；丢了就当场再连一次。
    // 连之前核一遍：要是用户改开另一个 CorelDRAW 实例，在那个实例上操作会是灾难性的，必须认清楚再绑。
    object App() {
      if (app != null) {
        // Cheap liveness probe on the cached object; any failure falls through to a full
        // reconnect.
        try { dynamic d = app; int chk = (int)d.VersionMajor; return app; }
        catch (Exception) { app = null; }
      }
      try {
        // GetProcessById throws ArgumentException when no such process exists, and an exited
        // process rethrows the same type, so both cases give one message.
        using (Process proc = Process.GetProcessById(parent)) {
          if (proc.HasExited) throw new ArgumentException();
        }
      }
      catch (ArgumentException) { throw new Exception("CorelDRAW 已退出。"); }
      object found = null;
      string progId = "CorelDRAW.Application." + major;
      // A COMException here only means no instance is registered, so it is swallowed and creation
      // is tried next.
      try { found = Marshal.GetActiveObject(progId); } catch (COMException) { }
      if (found == null) { // 找不到运行中的实例就按 ProgID 新建
        Type t = Type.GetTypeFromProgID(progId) ?? Type.GetTypeFromProgID("CorelDRAW.Application");
        if (t == null) throw new Exception("系统里找不到 CorelDRAW 的脚本接口，请用 CorelDRAW 安装程序修复后再试。");
        found = Activator.CreateInstance(t); // 没在跑时顺手拉起来
      }
      uint pid = 0; // 认不出来就不拦（0）
      // Maps the main window handle to its owning process; any failure leaves pid at 0, which
      // skips the process check below.
      try { int w = (int)((dynamic)found).AppWindow.Handle; GetWindowThreadProcessId(new IntPtr(w), out pid); } catch (Exception) { }
      if (pid != 0 && (int)pid != parent) {
        // The rejected object is released before throwing, so it is never cached.
        Marshal.ReleaseComObject(found);
        throw new Exception("连接到了另一个 CorelDRAW 窗口，请只开一个 CorelDRAW 再试。");
      }
      // Also catches an instance reached through the version-independent ProgID fallback.
      if ((int)((dynamic)found).VersionMajor != major) {
        Marshal.ReleaseComObject(found);
        throw new Exception("CorelDRAW 版本与启动信息不符。");
      }
      app = found;
      return found;
    }

    /// <summary>
    /// Returns null only when required is false and no document is open.
    /// </summary>
    object Doc(bool required) {
      dynamic a = App();
      if (a.Documents.Count == 0) { if (required) throw new Exception("请先打开 CorelDRAW 文档。"); return null; }
      return a.ActiveDocument;
    }

    // 文档键：完整路径 + 标题（未命名文档路径为空，靠标题区分）。
    static string DocId(dynamic doc) {
      // Returns "" if either property can't be read.
      try { return (string)doc.FullFileName + "|" + (string)doc.Title; } catch (Exception) { return ""; }
    }

    /// <summary>
    /// Returns one line per face, "Name\tFamily\tStyle"; ToDictionary throws ArgumentException if
    /// two faces share a name.
    /// </summary>
    object Fonts() {
      dynamic a = App();
      var names = new List<string>();
      foreach (object n in (IEnumerable)a.FontList) names.Add((string)n);
      var list = CdrFonts.Enumerate(names);
      faces = list.ToDictionary(f => f.Name, f => f, StringComparer.Ordinal);
      byFamily = list.GroupBy(f => f.Family.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.ToList());
      return string.Join("\n", list.Select(f => f.Name + "\t" + f.Family + "\t" + f.Style));
    }

    /// <summary>
    /// The list is loaded once; a face installed later stays unknown until Fonts runs again.
    /// </summary>
    CdrFace Face(string ps) {
      if (faces == null) Fonts();
      CdrFace f;
      if (faces.TryGetValue(ps, out f)) return f;
      throw new Exception("CorelDRAW 里找不到这个字体（" + ps + "）。新装的字体要重启 CorelDRAW 才能用。");
    }

    // 选中范围里的文字：组合（Type 7）递归往下；文字形状（Type 6）正在编辑且选了字就取选中的那段，否则取整篇 Story。
    List<Target> Targets(dynamic doc) {
      var list = new List<Target>();
      foreach (dynamic s in doc.SelectionRange) Collect(s, list, 0);
      return list;
    }

    /// <summary>
    /// Recursion stops at depth 20, and a group at that depth is dropped because it is not a text
    /// shape; shapes whose Type can't be read are skipped.
    /// </summary>
    static void Collect(dynamic s, List<Target> list, int depth) {
      int type;
      try { type = (int)s.Type; } catch (Exception) { return; }
      if (type == GroupShape && depth < 20) {
        foreach (dynamic inner in s.Shapes) Collect(inner, list, depth + 1);
        return;
      }
      if (type != TextShape) return;
      dynamic txt = s.Text;
      bool editing = false;
      try { editing = (bool)txt.IsEditing; } catch (Exception) { }
      if (editing) { // 正在编辑的文字框：只刷选中的字
        try {
          var sel = txt.Selection;
          // An empty selection (End equal to Start) or any error falls through to the whole story.
          if (sel != null && (int)sel.End > (int)sel.Start) {
            list.Add(new Target { Range = sel, Shape = s });
            return;
          }
        } catch (Exception) { }
      }
      list.Add(new Target { Range = txt.Story, Shape = s });
    }

    // 字体支持的东亚字符集，按家族缓存
    int CharSetOf(string family) {
      int cs;
      if (charSet.TryGetValue(family, out cs)) return cs;
      HashSet<int> sets = CdrFonts.CharSets(family);
      // Takes the first entry of CjkSets that the family supports, in array order; FirstOrDefault
      // gives 0 when none match, and 0 is cached too.
      cs = CjkSets.FirstOrDefault(sets.Contains);
      charSet[family] = cs;
      return cs;
    }

    // 把整个范围设成指定字体：
    //   1) 先设 Font 家族；
    //   2) 有 CdrStyle 就设 Style，家族里只有一个字体时设回常规（0）；
    //   3) 字体支持东亚字符集时设 CharSet。
    void SetFont(dynamic range, CdrFace face) {
      range.Font = face.Family;
      int siblings = 0;
      List<CdrFace> all;
      if (byFamily != null && byFamily.TryGetValue(face.Family.ToLowerInvariant(), out all)) siblings = all.Count;
      // For example, a face with CdrStyle -1 in a one-face family gets Style 0, while in a
      // three-face family its Style is left unchanged.
      if (face.CdrStyle >= 0) range.Style = face.CdrStyle;
      else if (siblings <= 1) range.Style = 0;
      int cs = CharSetOf(face.Family);
      if (cs != 0) {
        // A CharSet failure is only logged, so the target still counts as applied.
        try { range.CharSet = cs; }
        catch (Exception ex) { Program.Log("charset " + face.Family + " " + ex.Message); }
      }
    }

    object Apply(string ps, bool trial) {
      CdrFace face = Face(ps);
      dynamic doc = Doc(true);
      // Undoing the previous preview first means only the latest trial face remains on the
      // document; as in TrialEnd, only on the document the preview was made on.
      if (trial && TrialOn && trialApplied) {
        // 换着试：先撤掉上一次试字
        if (DocId(doc) == trialDoc) Back(doc);
        trialApplied = false;
      }
      List<Target> targets = Targets(doc);
      if (targets.Count == 0) throw new Exception(trial ? "先选中要试字的文字对象。" : "先选中文字对象，或用文字工具选中一段文字。");
      int applied = 0;
      string lastError = null;
      // The whole batch is one command group, which is what lets Back undo it with a single step.
      doc.BeginCommandGroup(trial ? "字迹：试字" : "字迹：应用字体"); // 整组改动作为一个撤销项
      try {
        foreach (dynamic t in targets) {
          try { SetFont(t.Range, face); applied++; }
          catch (Exception ex) { lastError = ex.Message; } // 单个文字框设不上就跳，不影响其余的
        }
      } finally { doc.EndCommandGroup(); }
      // Throws only when every target failed, reporting the last error; the finally above has
      // already closed the command group.
      if (applied == 0) throw new Exception("字体没有应用上：" + lastError);
      // The document is recorded only after success, so TrialEnd undoes only a preview that
      // actually landed.
      if (trial && TrialOn) { trialApplied = true; trialDoc = DocId(doc); }
      try { ((dynamic)App()).ActiveWindow.Refresh(); } catch (Exception) { }
      return new Dictionary<string, object> { { "count", applied }, { "unit", "个文字对象" } };
    }

    // 撤销上一次试字
    void Back(dynamic doc) {
      // Undo(1) removes one step, which is the whole command group; failures are logged, not
      // thrown, so callers still reset their state.
      try { doc.Undo(1); }
      catch (Exception ex) { Program.Log("trial-undo " + ex.Message); }
    }

    // 开始试字：检查选区，返回选中的文字对象数
    object TrialStart() {
      dynamic doc = Doc(true);
      List<Target> targets = Targets(doc);
      if (targets.Count == 0) throw new Exception("先选中要试字的文字对象。");
      long chars = 0;
      foreach (dynamic t in targets) {
        // Unreadable ranges add 0; for example, three 2000-character ranges total 4000 after two
        // and 6000 after the third, so it throws before any trial state is set.
        try { chars += (int)t.Range.End - (int)t.Range.Start; } catch (Exception) { }
        if (chars > 5000) throw new Exception("选中的文字太多（超过 5000 字），试字只支持少量文字。");
      }
      TrialOn = true; trialApplied = false; trialDoc = DocId(doc);
      return targets.Count;
    }

    object TrialEnd(bool keep) {
      try {
        // With keep true, or when nothing was applied, only the state is reset.
        if (!keep && trialApplied) {
          dynamic doc = Doc(false);
          // 只在试字时的那份文档上还原
          if (doc != null && trialDoc != null && DocId(doc) == trialDoc) {
            Back(doc);
            try { ((dynamic)App()).ActiveWindow.Refresh(); } catch (Exception) { }
          }
        }
      } finally { TrialOn = false; trialApplied = false; trialDoc = null; }
      return true;
    }

    // 当前文档（各页和主页面）文字里用到的字体
    object DocFonts() {
      dynamic doc = Doc(false);
      var result = new List<string>();
      if (doc == null) return result;
      if (faces == null) Fonts();

      HashSet<string> seen = new HashSet<string>();
      // Shared across all pages and stories; each Walk call spends one unit, and once the budget
      // is exhausted the remaining shapes are skipped.
      int budget = 6000;
      var pages = new List<object>();
      foreach (object pg in doc.Pages) pages.Add(pg);
      // The master page is added only if it can be read.
      try { pages.Add(doc.MasterPage); } catch (Exception) { }
      foreach (object pg in pages) {
        dynamic shapes;
        try { shapes = ((dynamic)pg).Shapes.FindShapes(Type.Missing, TextShape, true); }
        catch (Exception) { continue; }
        foreach (dynamic s in shapes) {
          if (budget <= 0) break;
          try {
            dynamic story = s.Text.Story;
            Walk(story, (int)story.Start, (int)story.End, seen, result, ref budget, 0);
          } catch (Exception) { }
        }
      }
      return result;
    }

    // 文本区间二分：读 Font/Style 属性，区间内不一致时对半再读，把用到的字体收进来
    void Walk(dynamic story, int start, int end, HashSet<string> seen, List<string> result, ref int budget, int depth) {
      // The budget is decremented on every call that reaches the check, including calls that
      // return immediately.
      if (end <= start || budget-- <= 0) return;
      dynamic r = story.Range(start, end);
      string fam = "";
      // The sentinel -99 marks an unreadable Style and forces a split.
      int style = -99;
      try { fam = (string)r.Font ?? ""; } catch (Exception) { }
      try { style = (int)r.Style; } catch (Exception) { }
      // For example, a range 0..10 whose Font reads empty is split into 0..5 and 5..10; splitting
      // stops at single characters or depth 24, and whatever was read there is then recorded.
      if ((string.IsNullOrEmpty(fam) || style < 0 || style > 17) && end - start > 1 && depth <= 24) {
        int mid = (start + end) / 2;
        Walk(story, start, mid, seen, result, ref budget, depth + 1);
        Walk(story, mid, end, seen, result, ref budget, depth + 1);
        return;
      }
      if (!string.IsNullOrEmpty(fam)) {
        string name = Ps(fam, style);
        // The HashSet keeps result free of duplicates while preserving discovery order.
        if (name != null && seen.Add(name)) result.Add(name);
      }
    }

    // 文本区间 → 精确 FontName（单一字重家族 = 唯一面孔；字重化家族按 CDR Style 找最近字重）
    string Ps(string family, int style) {
      List<CdrFace> f;
      // Returns null for families missing from the installed list, so those are left out of the
      // results.
      if (byFamily == null || !byFamily.TryGetValue(family.ToLowerInvariant(), out f) || f.Count == 0) return null;
      if (f.Count == 1) return f[0].Name;
      CdrFace same = f.FirstOrDefault(x => x.CdrStyle == style);
      if (same != null) return same.Name;
      // Without an exact CdrStyle match, the nearest face is chosen by weight, with an italic
      // mismatch costing 1000; for example, style 5 maps to weight 100 and italic, so a Thin
      // Italic face at 100 costs 0 and an upright 300 face costs 1200.
      int w = style >= 0 && style < StyleWeight.Length ? StyleWeight[style] : 400;
      bool italic = style >= 0 && (style == 2 || style == 3 || (style >= 4 && style % 2 == 1));
      return f.OrderBy(x => (x.Italic != italic ? 1000 : 0) + Math.Abs(x.Weight - w)).First().Name;
    }

    // 没开文档返回空字符串；否则是文档键 + 页数 + 当前页形状数
    object DocKey() {
      dynamic a = App();
      if (a.Documents.Count == 0) return "";
      dynamic d = a.ActiveDocument;
      int n = 0;
      // The shape count falls back to 0 when it can't be read; the key is "DocId|pages|shapes", so
      // it changes when the active document, its page count or the current page's shape count
      // changes.
      try { n = (int)d.ActivePage.Shapes.Count; } catch (Exception) { }
      return DocId(d) + "|" + (int)d.Pages.Count + "|" + n;
    }
  }
}
