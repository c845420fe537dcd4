// Defines window.nortalixHost over WebView2's message channel before any page script runs.
// A request is {"id":…,"method":…,"params":…}; its reply comes back with the same id, as
// {"id":…,"ok":true,"result":…} or {"id":…,"ok":false,"error":"…"}.
(() => {
  const webview = window.chrome && window.chrome.webview;
  if (!webview) {
    return;
  }
  const pending = new Map();
  let lastId = 0;

  webview.addEventListener('message', (event) => {
    const reply = event.data;
    const call = reply && pending.get(reply.id);
    if (call) {
      pending.delete(reply.id);
      if (reply.ok) {
        call.resolve(reply.result);
      } else {
        call.reject(new Error(reply.error));
      }
    }
  });

  const call = (method, params) => new Promise((resolve, reject) => {
    const id = ++lastId;
    pending.set(id, { resolve, reject });
    webview.postMessage({ id, method, params });
  });

  window.nortalixHost = {
    call,
    // Resolves with {printed, message}.
    print: () => call('print'),
    // Lifts the splash. It gets no reply.
    ready: () => webview.postMessage({ method: 'ready' }),
  };
})();
