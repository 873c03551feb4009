// Page half of the host bridge. Requests: {id, method, args[]}; replies: {id, ok, result|message};
// events: {type:"event", event|name, data}. Installed once per document (the host injects it, and
// index.html may include it again).
(function () {
  if (window.cymezoBridge) return;
  var wv = window.chrome && window.chrome.webview;
  var nextId = 0, pending = {}, listeners = {};

  function call(method) {
    var args = Array.prototype.slice.call(arguments, 1);
    if (!wv) return Promise.reject(new Error('WebView2 host is not available.'));
    return new Promise(function (resolve, reject) {
      var id = nextId = (nextId % 1000000000) + 1;
      pending[id] = { resolve: resolve, reject: reject };
      try { wv.postMessage({ id: id, method: String(method), args: args }); }
      catch (e) { delete pending[id]; reject(e instanceof Error ? e : new Error(String(e))); }
    });
  }

  function on(name, fn) {
    (listeners[name] = listeners[name] || []).push(fn);
    return function off() { var l = listeners[name] || []; var i = l.indexOf(fn); if (i >= 0) l.splice(i, 1); };
  }

  function emit(name, data) {
    (listeners[name] || []).concat(listeners['*'] || []).forEach(function (fn) {
      try { fn(data, name); } catch (e) { if (window.console) console.error(e); }
    });
  }

  if (wv) {
    wv.addEventListener('message', function (ev) {
      var m = ev.data;
      if (typeof m === 'string') { try { m = JSON.parse(m); } catch (e) { return; } }
      if (!m || typeof m !== 'object') return;
      if (m.type === 'event') { emit(m.event || m.name, m.data); return; }
      var p = typeof m.id === 'number' && pending[m.id];
      if (!p) return;
      delete pending[m.id];
      if (m.ok) p.resolve(m.result);
      else p.reject(new Error(m.message || 'The requested operation could not be completed.'));
    });
  }

  window.cymezoBridge = { call: call, on: on, available: !!wv };
})();
