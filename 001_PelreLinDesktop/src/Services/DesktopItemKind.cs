/*
 * Six item categories with implicit values, from Frequent at 0 to Other at 5.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelreLin.Desktop.Services;

public enum DesktopItemKind
{
    Frequent,
    Apps,
    Docs,
    Downloads,
    Folders,
    Other,
}
