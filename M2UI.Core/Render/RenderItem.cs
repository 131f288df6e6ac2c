using M2UI.Core.Layout;
using M2UI.Core.Lua;

namespace M2UI.Core.Render;

/// <summary>
/// 画布上的一个渲染项:控件的位置、分类、美术与可编辑的源码位置。
/// </summary>
public sealed partial class RenderItem
{
    /// <summary>
    /// Unique within a scene; the part after the first colon is looked up as a config key when
    /// adding navigation.
    /// </summary>
    public required string Id { get; init; }          // "default:hp" / "append:tupo"  唯一标识
    public required string Name { get; init; }        // 中文名,用于标签
    public double X { get; set; }                     // 中心 X(像素,设计基准)
    public double Y { get; set; }                     // 中心 Y
    public double XOrigin { get; set; }               // 出厂坐标
    public double YOrigin { get; set; }
    public string? Bg { get; set; }                   // 底图
    public string? Sprite { get; set; }               //   前景
    public string? TextArt { get; set; }              //   文字标签美术(btnMove)
    public string? SourceModule { get; set; }         // 来源模块
    public string? FollowParentId { get; set; }
    public string? Nav { get; set; }                  // 点击导航目标(如 "panel:<id>")
    public bool IsButton { get; set; }

    /// <summary>
    /// 对象面板用:控件所属的子框架/组件分组。
    /// </summary>
    public string? Group { get; set; }

    /// <summary>此次构建没上场。</summary>
    public bool Hidden { get; set; }

    /// <summary>定位解析器定不出来(展示层回退到画布中心)。</summary>
    public bool Unpositioned { get; set; }

    public bool StretchToBox { get; set; }   // 贴图拉伸铺满 Box
    // ---- edit/provenance (live binding fields) ----
    public bool Locked { get; set; }         // 锁定,不可拖动编辑
    public string? Note { get; set; }
    /// <summary>X/Y/W/H expression mirrors of the field's raw value text (parsed once at load).</summary>
    public LuaExpr? XExpr { get; set; }      // 原始坐标表达式(变量/算式/具名引用),空 = 常量
    public ValueSpan? XSpan { get; set; }    // 表达式在文件里的位置,坐标窗改了直接改这里
    public LuaExpr? YExpr { get; set; }
    public ValueSpan? YSpan { get; set; }
    public string? Btnpos { get; set; }      // 5 列格原始串 "x,y"
    public ValueSpan? BtnposSpan { get; set; }
    /// <summary>Value RawField span for x/y/btnpos/w/h/scale[1] — the export writer's exact targets.</summary>
    public ValueSpan? WSpan { get; set; }    // 尺寸字段在文件里的位置
    public ValueSpan? HSpan { get; set; }
    public ValueSpan? ScaleSpan { get; set; } // 缩放字段在文件里的位置

    /// <summary>
    /// Write-back is only offered where the file position of the value is known.
    /// </summary>
    public bool CanEditScale => ScaleSpan is not null;
    // 坐标是 Lua 表达式:只有「纯静态数值(含算式)」能安全回写,变量/函数留下来
    public bool CanEditX => XSpan is not null && XExpr?.Static == true;
    public bool CanEditY => YSpan is not null && YExpr?.Static == true;
    /// <summary>
    /// Btnpos and scale are gated on their span alone; no parsed expression is required for them.
    /// </summary>
    public bool CanEditBtnpos => BtnposSpan is not null;
    public bool CanEditW => WSpan is not null;
    public bool CanEditH => HSpan is not null;
    /// <summary>
    /// For example, with a factor of 2 a one-pixel drag on the canvas changes the source value by
    /// half a unit.
    /// </summary>
    public double XFactor { get; set; } = 1;   // 算式系数(正比例变量),编辑器倍率跟着它走
    public double YFactor { get; set; } = 1;
    /// <summary>
    /// Size and scale spans do not count here; only position edits make an item draggable.
    /// </summary>
    public bool Editable => !Locked && (CanEditX || CanEditY || CanEditBtnpos);
    public ItemKind Kind { get; set; } = ItemKind.Box;

    // Box 尺寸与锚点来自控件种类
    public double AnchorX { get; set; } = 0.5;
    public double AnchorY { get; set; } = 0.5;
    /// <summary>
    /// Defaults to 1 rather than 0 when no scale value is assigned.
    /// </summary>
    public double Scale { get; set; } = 1.0;
    /// <summary>box w/h as intrinsic fallback (the editor re-resolves boxW/boxH via Lua at runtime).</summary>
    public double BoxW { get; set; } = 96;
    public double BoxH { get; set; } = 44;
    public List<ChildArt> Children { get; } = new();   // 合成构件的子图层
    public string Source { get; set; } = "";          // "default" | "append" | "panelset"
}

public sealed partial class RenderScene
{
    public ScreenMetrics Metrics { get; set; } = ScreenMetrics.Design;
    public string SourceText { get; set; } = "";
    public double CanvasW { get; set; } = ScreenMetrics.Width;
    public double CanvasH { get; set; } = ScreenMetrics.Design.Height;

    /// <summary>
    /// 需要单列一份源码的额外配置文本(如 mir2.bzUIConfig),按 key 序数比较。
    /// </summary>
    public Dictionary<string, string> ExtraSources { get; } = new(StringComparer.Ordinal);
}
