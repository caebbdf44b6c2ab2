function sendEvent(notificationEvent) {
  window.chrome.webview.postMessage({ id: "{{id}}", version: {{version}}, event: notificationEvent });
}
