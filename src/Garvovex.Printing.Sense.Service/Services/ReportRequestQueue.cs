/*
 * Tracks report requests from queuing to completion. Active requests live in a concurrent
 * dictionary keyed by request id, together with their call context and a mutable lifetime record.
 * When SetResultInfo receives a final status, the record moves into the process-wide memory cache
 * with an absolute expiry. When that cache entry is removed, the stored export with the same id is
 * deleted. Status lookups check the active dictionary first and then the cache.
 */
using Garvovex.Sense.Common.Communication.REST.Server;
using Garvovex.Printing.Sense.Core;
using System;
using System.Collections.Concurrent;
using System.Runtime.Caching;
using Garvovex.Printing.Sense.Repository;

namespace Garvovex.Printing.Sense.Service.Services
{
  /// <summary>
  /// Mutable status record; the same instance is updated in place while queued and later stored in
  /// the cache, so any reference a caller obtained earlier sees those changes.
  /// </summary>
  public class RequestLifetimeInfo
  {
    public string ExternalPath;
    public ReportRequestStatus Status;
    public string Error;

    public RequestLifetimeInfo(string externalPath, ReportRequestStatus status, string error)
    {
      ExternalPath = externalPath;
      Status = status;
      Error = error;
    }
  }
  public class ReportRequestQueue : IReportRequestQueue
  {
    private readonly IExportStorage _exportStorage;
    private readonly Options _options;
    /// <summary>
    /// MemoryCache.Default is shared by the whole process; entries are keyed by the request id's
    /// string form.
    /// </summary>
    private readonly ObjectCache _completedCache = MemoryCache.Default;
    /// <summary>
    /// Holds only requests that have not yet reached a final status.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Tuple<ICallContext, RequestLifetimeInfo>> _queue = new ConcurrentDictionary<Guid, Tuple<ICallContext, RequestLifetimeInfo>>();
    
    public ReportRequestQueue(Options options, IExportStorage exportStorage)
    {
      _options = options;
      _exportStorage = exportStorage;
    }

    ~ReportRequestQueue()
    {
    }

    /// <summary>
    /// The caller's request object is marked Queued before the add is tried. A duplicate request id
    /// makes TryAdd return false, and the existing entry is kept.
    /// </summary>
    public bool Enqueue(ReportRequest request, ICallContext callContext)
    {
      request.Status = ReportRequestStatus.Queued;
      var requestLifetimeInfo = new RequestLifetimeInfo(request.ExternalPath, request.Status, request.Error);
      return _queue.TryAdd(request.RequestId, new Tuple<ICallContext, RequestLifetimeInfo>(callContext, requestLifetimeInfo));
    }

    /// <summary>
    /// Only non-final statuses can be set here. Final statuses are refused so that completion
    /// always goes through SetResultInfo, which also moves the record to the cache.
    /// </summary>
    public bool UpdateStatus(Guid requestId, ReportRequestStatus status)
    {
      Tuple<ICallContext, RequestLifetimeInfo> queueItem;
      if (!_queue.TryGetValue(requestId, out queueItem))
      {
          return false;
      }
      switch (status)
      {
          case ReportRequestStatus.Unknown:
          case ReportRequestStatus.Queued:
          case ReportRequestStatus.Processing:
              queueItem.Item2.Status = status;
              return true;
          case ReportRequestStatus.Completed:
          case ReportRequestStatus.Error:
          case ReportRequestStatus.Aborted:
          case ReportRequestStatus.Expired:
              return false;
          default:
              return false;
      }
    }

    /// <summary>
    /// The entry is removed first so that only one caller can finish a given request. Completed,
    /// Error and Aborted are accepted; Expired and non-final statuses are not.
    /// </summary>
    public bool SetResultInfo(Guid requestId, string externalPath, ReportRequestStatus status, string error)
    {
      Tuple<ICallContext, RequestLifetimeInfo> queueItem;
      if (!_queue.TryRemove(requestId, out queueItem))
      {
        return false;
      }

      switch (status)
      {
        case ReportRequestStatus.Completed:
        case ReportRequestStatus.Error:
        case ReportRequestStatus.Aborted:
          var requestLifetimeInfo = queueItem.Item2;
          requestLifetimeInfo.Status = status;
          requestLifetimeInfo.ExternalPath = externalPath;
          requestLifetimeInfo.Error = error;

          // ExportRequestExpiration is read as seconds. For example, 3600 keeps the result lookup
          // available for one hour after completion.
          var cacheItemPolicy = new CacheItemPolicy()
          {
            AbsoluteExpiration = DateTimeOffset.UtcNow.AddSeconds(_options.ExportRequestExpiration),
            RemovedCallback = RemovedCallback
          };

          _completedCache.Set(requestId.ToString(), requestLifetimeInfo, cacheItemPolicy);
          return true;
      }
      // A rejected status puts the entry back into the active dictionary unchanged and reports
      // failure.
      _queue.TryAdd(requestId, queueItem);
      return false;
    }
    /// <summary>
    /// Cache keys come from Guid.ToString in SetResultInfo, so parsing recovers the request id used
    /// for the export storage.
    /// </summary>
    private void RemovedCallback(CacheEntryRemovedArguments args)
    {
      Guid key = Guid.Parse(args.CacheItem.Key);
      _exportStorage.Delete(key);
    }

    /// <summary>
    /// Returns null when the id is neither active nor cached, for example after its cache entry has
    /// expired.
    /// </summary>
    public RequestLifetimeInfo GetRequestLifetimeInfo(Guid requestId)
    {
      Tuple<ICallContext, RequestLifetimeInfo> queueItem;
      return _queue.TryGetValue(requestId, out queueItem)
        ? queueItem.Item2
        : _completedCache[requestId.ToString()] as RequestLifetimeInfo;
    }

    /// <summary>
    /// Call contexts are kept only while a request is active; once its result is set, this returns
    /// null.
    /// </summary>
    public ICallContext GetCallContext(Guid id)
    {
      Tuple<ICallContext, RequestLifetimeInfo> queueItem;

      return _queue.TryGetValue(id, out queueItem)
        ? queueItem.Item1
        : null;
    }
  }
}
