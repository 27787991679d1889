using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;
using DalviVio.My.Diagnostics;

namespace DalviVio.My.Web.UI.WebForms {
  /// <summary>
  /// This class allows to store data for a client in the ViewState or in memory (on a server in session or not).
  /// </summary>
  /// <remarks>
  /// Read the &lt;sessionState&gt; element in web.config file to know the default mode or the cookieless sessions.
  /// </remarks>
  public class StateManager {
    /// <summary>
    /// Per-instance id and creation time, passed to every TraceMethod so that trace lines from one
    /// StateManager can be grouped.
    /// </summary>
    private readonly string classInstanceId;
    private readonly DateTime classInstanceCreatedAt;

    private TraceMethod GetTrace(string methodName, List<KeyValuePair<string, object>> parameters = null) {
      return new TraceMethod(MyTraceSource, methodName, parameters, this.classInstanceId, this.classInstanceCreatedAt);
    }

    private static readonly System.Diagnostics.TraceSource MyTraceSource = new System.Diagnostics.TraceSource("DalviVio.My.Web.UI.WebForms.StateManager");

    /// <summary>
    /// Use Session to store values or not.
    /// </summary>
    public bool UseSession { get; }
    /// <summary>
    /// Only one of these two fields is set, chosen by UseSession. The other stays null for the life
    /// of the instance.
    /// </summary>
    private readonly HttpSessionState sessionStateCollection;
    private readonly StateBag viewStateCollection;

    /// <summary>
    /// Initializes a new instance of the StateManager class.
    /// </summary>
    /// <param name="useSession">True to allows the Session to store values in memory. False to use ViewState.</param>
    /// <param name="stateCollection">HttpSessionState (if useSession is true) or StateBag objects to store values.</param>
    public StateManager(bool useSession, object stateCollection) { this.classInstanceId = Guid.NewGuid().ToString("N");
      this.classInstanceCreatedAt = DateTime.Now;
      TraceMethod __wfgTraceMethod = this.GetTrace("StateManager", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(useSession), useSession), 
                  new KeyValuePair<string, object>(nameof(stateCollection), stateCollection)});
      __wfgTraceMethod.TraceEnter();
      try {
        this.UseSession = useSession;

        // A null stateCollection fails this check too, because "is" is false for null.
        if (!(stateCollection is StateBag) && !(stateCollection is HttpSessionState)) {
          var ex = new ArgumentException("The stateCollection parameter must be a StateBag or an HttpSessionState object.");
          __wfgTraceMethod.TraceThrow(ex);
          throw ex;
        }

        // The useSession flag and the runtime type of stateCollection must agree, or the
        // constructor throws ArgumentException.
        if (this.UseSession) {
          if (stateCollection is StateBag) {
            var ex = new ArgumentException("If you want to use the session state, you must give an HttpSessionState object.");
            __wfgTraceMethod.TraceThrow(ex);
            throw ex;
          }
          this.sessionStateCollection = (HttpSessionState)stateCollection;
        }
        else {
          if (stateCollection is HttpSessionState) {
            var ex = new ArgumentException("If you want to use the ViewState, you must give a StateBag object.");
            __wfgTraceMethod.TraceThrow(ex);
            throw ex;
          }
          this.viewStateCollection = (StateBag)stateCollection;
        }

        __wfgTraceMethod.TraceReturn(null);

      }
      catch (Exception ex) {
        __wfgTraceMethod.TraceThrow(ex);
        throw;
      }
    }

    /// <summary>
    /// Gets or sets the value stored in an HttpSessionState object or an StateBag object with the key name.
    /// </summary>
    /// <param name="key">The key name of the value to get or set.</param>
    /// <returns>The value stored in an HttpSessionState object or an StateBag object with the key name.</returns>
    public object this[string key] {
      // The indexer is not traced, unlike Add and Remove.
      get {
        if (!this.UseSession) { return this.viewStateCollection[key]; }
        return this.sessionStateCollection[key];
      }
      set {
        if (this.UseSession) { this.sessionStateCollection[key] = value; }
        else { this.viewStateCollection[key] = value; }
      }
    }

    /// <summary>
    /// Add key and value to store in an HttpSessionState object or in an StateBag object.
    /// </summary>
    /// <param name="key">The key name of the object.</param>
    /// <param name="value">The value to store in an HttpSessionState or StateBag object.</param>
    public void Add(string key, object value) {
      TraceMethod __wfgTraceMethod = this.GetTrace("Add", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(key), key), 
                  new KeyValuePair<string, object>(nameof(value), value)});
      __wfgTraceMethod.TraceEnter();
      if(this.UseSession) { this.sessionStateCollection.Add(key, value); }
      else { this.viewStateCollection.Add(key, value); }

      __wfgTraceMethod.TraceReturn(null);
    }

    /// <summary>
    /// Remove the record in an HttpSessionState or StateBag object for the given key name.
    /// </summary>
    /// <param name="key">The key name of the object.</param>
    public void Remove(string key) {
      TraceMethod __wfgTraceMethod = this.GetTrace("Remove", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(key), key)});
      __wfgTraceMethod.TraceEnter();
      if (this.UseSession) { this.sessionStateCollection.Remove(key); }
      else { this.viewStateCollection.Remove(key); }

      __wfgTraceMethod.TraceReturn(null);
    }
    
    /// <summary>
    /// Remove all key with the key record starting with the key parameter.
    /// </summary>
    /// <param name="keyStartsWith">Key record starting with this parameter.</param>
    public void RemoveAllKeysStartingWith(string keyStartsWith) {
      TraceMethod __wfgTraceMethod = this.GetTrace("RemoveAllKeysStartingWith", new List<KeyValuePair<string, object>>() {
                  new KeyValuePair<string, object>(nameof(keyStartsWith), keyStartsWith)});
      __wfgTraceMethod.TraceEnter();
      // Matching keys are gathered first and removed afterwards, so neither collection changes
      // while its Keys are being enumerated.
      var keysToRemove = new List<string>();
      if (this.UseSession) {
        foreach (string key in this.sessionStateCollection.Keys) {
          // StartsWith(string) compares using the current culture. An empty prefix matches and
          // removes every key; a null prefix throws ArgumentNullException on the first key.
          if (key.StartsWith(keyStartsWith)) { keysToRemove.Add(key); }
        }
        foreach (var key in keysToRemove) {
          this.sessionStateCollection.Remove(key);
        }
      }
      else {
        // A null Keys collection is treated as empty, and nothing is removed.
        if (this.viewStateCollection.Keys != null) {
          foreach (string key in this.viewStateCollection.Keys) {
            if (key.StartsWith(keyStartsWith)) { keysToRemove.Add(key); }
          }
        }
        foreach (var key in keysToRemove) {
          this.viewStateCollection.Remove(key);
        }
      }

      __wfgTraceMethod.TraceReturn(null);
    }
  }
}
