/*
 * Copies capture annotations one at a time, and CloneAll maps a whole list through Clone into a
 * new array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelreLin.Desktop.Capture;

/// <summary>标注深拷贝。</summary>
public static class CaptureAnnotationCloner
{
    public static IReadOnlyList<CaptureAnnotation> CloneAll(IReadOnlyList<CaptureAnnotation> annotations) =>
        annotations.Select(Clone).ToArray();

    /// <summary>
    /// A `with` copy still shares reference members, so the two brush kinds also copy their Points
    /// into new arrays. Any other subtype throws NotSupportedException.
    /// </summary>
    public static CaptureAnnotation Clone(CaptureAnnotation annotation) => annotation switch
    {
        RectangleCaptureAnnotation a => a with { },
        EllipseCaptureAnnotation a => a with { },
        LineCaptureAnnotation a => a with { },
        ArrowCaptureAnnotation a => a with { },
        BrushCaptureAnnotation a => a with { Points = a.Points.ToArray() },
        TextCaptureAnnotation a => a with { },
        SequenceCaptureAnnotation a => a with { },
        MosaicCaptureAnnotation a => a with { },
        MosaicBrushCaptureAnnotation a => a with { Points = a.Points.ToArray() },
        _ => throw new NotSupportedException($"Unsupported annotation type: {annotation.GetType().Name}")
    };
}
