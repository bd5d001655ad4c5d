// Stand-in for Sitecore's well-known IDs (FieldIDs, TemplateIDs, TemplateFieldIDs): the IDs
// of the items in stubs/Sitecore/Data/Items/*.xml. Values fixed by src/ or the editors are kept;
// the others are this stand-in's own.
using Sitecore.Data;

namespace Sitecore
{
    public static class FieldIDs
    {
        public static readonly ID Created = new ID("{F3F3B945-EE21-4B84-91AB-F392C209DE06}");
        public static readonly ID CreatedBy = new ID("{6B3820FF-9907-4790-9701-27621501BF78}");
        public static readonly ID Updated = new ID("{5B2DDAC3-6885-4F7F-A0A0-524F18290C8B}");
        public static readonly ID UpdatedBy = new ID("{7C78A51A-3F0F-4979-BD9D-BDC0376C1C39}");
        public static readonly ID Revision = new ID("{DD835243-58F3-4B6A-9F04-14ED22D988A2}");
        public static readonly ID Lock = new ID("{190B3F1B-BF13-4B11-9157-7B1374541517}");
        public static readonly ID Workflow = new ID("{008F4974-4577-46FF-B2A6-78A0BA92D0E9}");
        public static readonly ID WorkflowState = new ID("{4BF17E5B-D43B-4232-B23D-FCDA42B86916}");
        public static readonly ID DisplayName = new ID("{E28AC064-5756-4B21-9DF6-74AB23FDF66D}");
        public static readonly ID Icon = new ID("{9706B22E-C6B7-42BB-9E59-1330824211D6}");
        public static readonly ID Sortorder = new ID("{58C38E6B-9EC6-4975-8321-B5EFD61AB130}");
        public static readonly ID Hidden = new ID("{3BBAEE3E-D726-4D97-86E5-326858540C9C}");
        public static readonly ID ReadOnly = new ID("{4EDC9131-C3B7-4426-9FF2-C5F647D88416}");
        public static readonly ID Style = new ID("{2387B3E5-F72C-4980-A662-B9B3AE2AC6B9}");
        public static readonly ID NeverPublish = new ID("{141BDE40-03B6-4769-B80B-3814BBA4D639}");
        public static readonly ID UIStaticItem = new ID("{07538737-1F87-4278-A235-C6EC1D3247EB}");
        // "__Source" (clone source) of the standard template; the template field's Source is TemplateFieldIDs.Source.
        public static readonly ID Source = new ID("{433FDADF-51E6-4468-9CA2-82D37CA8BEF2}");
        public static readonly ID BaseTemplate = new ID("{E519FB02-7279-4954-ABBA-1AE1FD674C2D}");
    }

    public static class TemplateFieldIDs
    {
        public static readonly ID Source = new ID("{BDA8CDCF-E8A2-4F8F-9517-3BDCAE409DEE}");
    }

    public static class TemplateIDs
    {
        public static readonly ID Template = new ID("{AB86861A-6030-46C5-B394-E8F99E8B87DB}");
        public static readonly ID TemplateSection = new ID("{E269FBB5-3750-427A-9149-7AA950B49301}");
        public static readonly ID TemplateField = new ID("{455A3E98-A627-4B40-8035-E683A0331AC7}");
        public static readonly ID StandardTemplate = new ID("{1930BBEB-7805-471A-A3BE-5858AC7CF696}");
        public static readonly ID BranchTemplate = new ID("{5A114423-A702-45B8-84BD-70DAB3E0F255}");
        public static readonly ID Language = new ID("{F68F13A6-3395-426A-B9A1-FA2DC60D94EB}");
    }
}
