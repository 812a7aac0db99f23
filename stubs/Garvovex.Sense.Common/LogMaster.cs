// Stand-in for the maker's Garvovex.Sense.Common logging: service and audit entries with the caller's fields, written through QSLogManager.
using System;
using Garvovex.Sense.Logging;

namespace Garvovex.Sense.Common
{
    public enum GarvovexService
    {
        PrintingService
    }
}

namespace Garvovex.Sense.Common.Logging
{
    public enum UseCase
    {
        Other,
        ServiceStop,
        RestRequest,
        ExportPng,
        ExportJpg,
        ExportObjectPdf,
        ExportSheetPdf,
        ExportStoryPpt,
        ExportStoryPdf
    }

    public interface ILogMaster
    {
        void Initiate(GarvovexService service, IQSLogManager logManager);
        void AddServiceLogging(IQSLogManager logManager, Type type, UseCase useCase, string message);
        void AddServiceLogging(IQSLogManager logManager, Type type, QSLogLevel level, UseCase useCase, int resultCode, string result,
            string message, Exception exception = null);
        void AddServiceLogging(IQSLogManager logManager, Type type, QSLogLevel level, string userDirectory, string userId, string userName,
            string proxySession, string proxyId, string requestId, string assetId, string assetName, string assetType, string assetOwner,
            UseCase useCase, int resultCode, string result, string message, Exception exception = null);
        void AddAuditActivityLogging(IQSLogManager logManager, Type type, string userDirectory, string userId, string userName,
            string proxySession, string proxyId, string requestId, string assetId, string assetName, string assetType, string assetOwner,
            UseCase useCase, int resultCode, string result, string message, Exception exception = null);
    }

    public class LogMaster : ILogMaster
    {
        private GarvovexService _service;

        public void Initiate(GarvovexService service, IQSLogManager logManager) => _service = service;

        public void AddServiceLogging(IQSLogManager logManager, Type type, UseCase useCase, string message) =>
            AddServiceLogging(logManager, type, QSLogLevel.Information, useCase, 0, "Success", message);

        public void AddServiceLogging(IQSLogManager logManager, Type type, QSLogLevel level, UseCase useCase, int resultCode, string result,
            string message, Exception exception = null) =>
            AddServiceLogging(logManager, type, level, null, null, null, null, null, null, null, null, null, null, useCase, resultCode, result, message, exception);

        public void AddServiceLogging(IQSLogManager logManager, Type type, QSLogLevel level, string userDirectory, string userId, string userName,
            string proxySession, string proxyId, string requestId, string assetId, string assetName, string assetType, string assetOwner,
            UseCase useCase, int resultCode, string result, string message, Exception exception = null) =>
            Write(logManager, Facility.Service, type, level, exception, userDirectory, userId, userName, proxySession, proxyId, requestId,
                assetId, assetName, assetType, assetOwner, useCase, resultCode, result, message);

        public void AddAuditActivityLogging(IQSLogManager logManager, Type type, string userDirectory, string userId, string userName,
            string proxySession, string proxyId, string requestId, string assetId, string assetName, string assetType, string assetOwner,
            UseCase useCase, int resultCode, string result, string message, Exception exception = null) =>
            Write(logManager, Facility.AuditActivity, type, QSLogLevel.Information, exception, userDirectory, userId, userName, proxySession,
                proxyId, requestId, assetId, assetName, assetType, assetOwner, useCase, resultCode, result, message);

        private void Write(IQSLogManager logManager, Facility facility, Type type, QSLogLevel level, Exception exception, params object[] fields) =>
            ((QSLogManager)logManager).Write(facility, level, type, _service + "\t" + string.Join("\t", fields), exception);
    }
}
