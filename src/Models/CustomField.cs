/*
 * Extra per-item values that can be exported next to regular fields, numbered explicitly from zero
 * to nine.
 */
using System;

namespace Cyrebex.Avtor.UI.sitecore.shell.Applications.Pivot.Models
{
    internal enum CustomField : int
    {        
        Language = 0,
        Version = 1,
        DisplayName = 2,
        TemplateName = 3,
        Statistics = 4,
        Publishable = 5,
        WorkflowState = 6,
        PreviewUrl = 7,
        ContentEditorUrl = 8,
        IsLastPublishedVersion = 9
    } 
}
