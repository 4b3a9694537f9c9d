namespace Quaberia.Forms.Theming;

/// <summary>
/// Escala de dimensiones derivadas de <see cref="Density"/>, al lado de
/// <see cref="QuaberiaTheme.Palette"/> y las fuentes: todo consumidor lee estos valores cada vez que
/// pinta, así que un cambio de Density solo necesita invalidar. <see cref="DpiScale"/> aplica el
/// DPI por encima de estos valores, a 96 DPI base.
/// </summary>
public static class QuaberiaMetrics
{
    /// <summary>
    /// Read on every access, so each metric follows Density without any cache to clear.
    /// </summary>
    private static bool Compact => QuaberiaTheme.Density == QuaberiaDensity.Compact;

    // --- Márgenes base, a 96 DPI (se escalan con DpiScale.Scale) ---

    /// <summary>Margen horizontal de contenido respecto al borde izquierdo/derecho del control padre.</summary>
    public static int PageGutterX => Compact ? 12 : 24;

    /// <summary>Margen vertical de contenido respecto al borde superior/inferior del control padre.</summary>
    public static int PageGutterY => Compact ? 8 : 16;

    /// <summary>Separación entre tarjetas hermanas o entre una tarjeta y el header/toolbar del mismo nivel.</summary>
    public static int CardGap => Compact ? 8 : 12;

    /// <summary>Alto de un header/toolbar/banner de página simple (sin título grande).</summary>
    public static int HeaderHeight => Compact ? 48 : 92;

    /// <summary>Margen interno de diálogos y page footers (forms modales, no de página).</summary>
    public static int DialogPadding => Compact ? 16 : 24;

    /// <summary>Padding interno de tarjetas.</summary>
    public static int CardPadding => Compact ? 8 : 16;

    /// <summary>Alto del header interno de un grupo.</summary>
    public static int GroupBoxHeaderHeight => Compact ? 36 : 44;

    // --- Tamaños de control ---

    /// <summary>Alto de controles interactivos de formulario: textbox, combo, date picker, time picker.</summary>
    public static int ControlHeight => Compact ? 28 : 32;

    /// <summary>Alto de botones dentro de una tarjeta.</summary>
    public static int InCardButtonHeight => Compact ? 26 : 30;

    /// <summary>Separación entre botones contiguos.</summary>
    public static int ButtonGap => Compact ? 4 : 8;

    /// <summary>Altura de la tira de pestañas con subrayado (underline tab strip).</summary>
    public static int TabHeight => Compact ? 32 : 40;

    // --- Filas, a 96 DPI (se escalan con DpiScale.Scale) ---

    /// <summary>Alto del header de tarjeta interno (título + hr). Distinto de <see cref="HeaderHeight"/>, que es el bloque de página arriba del banner/toolbar.</summary>
    public static int CardHeaderHeight => Compact ? 26 : 30;

    /// <summary>Alto de un header de grid/formulario con búsqueda integrada (campo + focus underline + separador).</summary>
    public static int SearchRowHeight => Compact ? 38 : 44;

    /// <summary>Alto de fila de ListView en modo <c>Details</c> (OS-drawn, multi-columna o sorteable).</summary>
    public static int ListViewRowHeight => Compact ? 26 : 30;

    /// <summary>Alto de item de TreeView (OS-drawn).</summary>
    public static int TreeViewItemHeight => Compact ? 24 : 28;

    /// <summary>Alto de item de ListBox y CheckedListBox (multi-seleccionable o con checkboxes).</summary>
    public static int ListBoxItemHeight => Compact ? 28 : 32;

    /// <summary>Alto de fila de DataGridView.</summary>
    public static int GridRowHeight => Compact ? 28 : 32;

    /// <summary>Alto de item de ComboBox en estado DropDownList (item seleccionable).</summary>
    public static int ComboItemHeight => Compact ? 20 : 24;
}
