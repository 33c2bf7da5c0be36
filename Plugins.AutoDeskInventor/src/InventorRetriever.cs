/*
 * Reports the display name of the active document in a running Inventor process. CheckForProcess
 * matches the process name case-insensitively, and GetDocumentInfo delegates to GetActiveDocument.
 * GetActiveDocument gets the running application object by its COM name and reads
 * ActiveDocument.DisplayName. It builds a DocumentInfo from that name. The application COM
 * reference is released whether the lookup succeeds, returns early or throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.AutoDeskInventor;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Name)]
public class InventorRetriever : DocumentRetreiverBase
{
    #region Private Variables
    private const uint RpcServerCallRetryLater = 0x8001010A;
    private readonly Dictionary<string, DocumentInfo> _documentInfoCache = new Dictionary<string, DocumentInfo>();

    #endregion
    #region Base Overrides
    protected override bool CheckForProcess(ApplicationInfo application)
    {
        return String.Equals(application.ProcessName, "inventor", StringComparison.OrdinalIgnoreCase);
    }

    protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
    {
        return GetActiveDocument();
    }
    #endregion
    #region Retrievers
    private DocumentInfo GetActiveDocument()
    {
        DocumentInfo documentInfo;
        dynamic invApplication = null;
        try
        {
            invApplication = MarshalEx.GetActiveObject("Inventor.Application");
            var documentName = ReflectionDynamicWrapperExtension.ToDynamicWrapper(ReflectionDynamicWrapperExtension.ToDynamicWrapper(invApplication).ActiveDocument).DisplayName;
            // A null or empty name returns null, and the finally block still releases the
            // application object first.
            if (string.IsNullOrEmpty(documentName))
            {
                return null;
            }
            documentInfo = new DocumentInfo
            {
                DocumentGroupName = System.IO.Path.GetFileName(documentName),
                DocumentName = documentName,
                DocumentType = "AutoCAD Inventor",
            };
        }
        finally
        {
            // If GetActiveObject throws, nothing is assigned and the variable stays null, so the
            // release is skipped.
            if (invApplication != null)
            {
                Marshal.ReleaseComObject(invApplication);
            }
        }
        return documentInfo;
    }
    #endregion
}
