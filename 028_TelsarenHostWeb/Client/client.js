// Telsaren browser client (plain stand-in): connects to /ws, renders the page the host sends
// (hello/page), applies property patches, and sends the controls' events back to the app.
// It renders the common controls as plain HTML; controls it does not know show as a box
// with their type and name.
(() => {
  "use strict";
  const ProtocolVersion = 43;
  const root = document.getElementById("telsaren-root");
  const status = document.createElement("div");
  status.className = "tl-status";
  let socket = null;
  let activationId = 0;
  let clientSequence = 0;
  let credentials = null;
  const controls = new Map(); // id -> { type, element, properties, update }

  function text(value) { return value && value.value !== undefined && value.value !== null ? String(value.value) : ""; }
  function bool(value, fallback) { return value && typeof value.value === "boolean" ? value.value : fallback; }

  function sendEvent(id, eventName, payload) {
    if (!socket || socket.readyState !== WebSocket.OPEN) return;
    clientSequence += 1;
    socket.send(JSON.stringify({ message: "event", activationId, controlId: id, eventName, clientSequence, payload: payload || {} }));
  }

  function applyCommon(entry) {
    const p = entry.properties;
    entry.element.hidden = !bool(p.Visible, true);
    if ("disabled" in entry.element) entry.element.disabled = !bool(p.Enabled, true);
    if (p.ToolTip && text(p.ToolTip)) entry.element.title = text(p.ToolTip);
    if (p.AccessibleName && text(p.AccessibleName)) entry.element.setAttribute("aria-label", text(p.AccessibleName));
  }

  function build(control) {
    const p = control.properties || {};
    const entry = { id: control.id, type: control.type, name: control.name, properties: p, element: null, update: () => {} };
    let el;
    switch (control.type) {
      case "Button":
        el = document.createElement("button");
        el.type = "button";
        el.addEventListener("click", () => sendEvent(control.id, "Pressed", {}));
        entry.update = () => { el.textContent = text(p.Text) || control.name; };
        break;
      case "Label":
        el = document.createElement("span");
        entry.update = () => { el.textContent = text(p.Text); };
        break;
      case "Link":
        el = document.createElement("a");
        entry.update = () => { el.textContent = text(p.Text); el.href = text(p.URL) || "#"; };
        break;
      case "TextField":
      case "TextArea":
        el = document.createElement(control.type === "TextArea" ? "textarea" : "input");
        if (control.type === "TextField") el.type = bool(p.Password, false) ? "password" : "text";
        el.addEventListener("input", () => sendEvent(control.id, "TextChanged", { Text: { kind: "String", value: el.value } }));
        el.addEventListener("change", () => sendEvent(control.id, "TextCommitted", { Text: { kind: "String", value: el.value } }));
        entry.update = () => {
          if (el.value !== text(p.Text)) el.value = text(p.Text);
          el.placeholder = text(p.PlaceholderText);
          el.readOnly = bool(p.ReadOnly, false);
        };
        break;
      case "CheckBox": {
        el = document.createElement("label");
        const box = document.createElement("input");
        box.type = "checkbox";
        const caption = document.createElement("span");
        el.append(box, caption);
        box.addEventListener("change", () => sendEvent(control.id, "CheckedChanged", { Checked: { kind: "Boolean", value: box.checked } }));
        entry.update = () => { box.checked = bool(p.Checked, false); caption.textContent = text(p.Text); box.disabled = !bool(p.Enabled, true); };
        break;
      }
      case "Slider":
        el = document.createElement("input");
        el.type = "range";
        el.step = "any";
        el.addEventListener("input", () => sendEvent(control.id, "ValueChanged", { Value: { kind: "Double", value: Number(el.value) } }));
        el.addEventListener("change", () => sendEvent(control.id, "ValueCommitted", { Value: { kind: "Double", value: Number(el.value) } }));
        entry.update = () => {
          if (p.Minimum) el.min = text(p.Minimum);
          if (p.Maximum) el.max = text(p.Maximum);
          el.value = text(p.Value);
        };
        break;
      case "ProgressBar":
      case "MeterBar":
        el = document.createElement(control.type === "ProgressBar" ? "progress" : "meter");
        entry.update = () => { if (p.Maximum) el.max = Number(text(p.Maximum)); if (p.Value) el.value = Number(text(p.Value)); };
        break;
      case "Separator":
        el = document.createElement("hr");
        break;
      default:
        el = document.createElement("div");
        el.className = "tl-container";
        if (!(control.slots && control.slots.length)) {
          el.className = "tl-unsupported";
          el.textContent = control.type + " " + control.name;
        }
        break;
    }
    el.classList.add("tl-control", "tl-" + control.type);
    el.dataset.controlId = control.id;
    el.dataset.name = control.name;
    entry.element = el;
    for (const slot of control.slots || []) {
      const slotElement = document.createElement("div");
      slotElement.className = "tl-slot";
      if (slot.caption) {
        const heading = document.createElement("div");
        heading.className = "tl-slot-caption";
        heading.textContent = slot.caption;
        slotElement.append(heading);
      }
      for (const nested of slot.controls || []) slotElement.append(build(nested));
      el.append(slotElement);
    }
    controls.set(control.id, entry);
    entry.update();
    applyCommon(entry);
    return el;
  }

  function renderPage(message) {
    activationId = message.activationId;
    document.title = message.title || message.pageName || "Telsaren";
    if (message.sessionIdentifier && message.reconnectTicket)
      credentials = { sessionIdentifier: message.sessionIdentifier, reconnectTicket: message.reconnectTicket };
    const theme = message.theme && (matchMedia("(prefers-color-scheme: dark)").matches && message.theme.mode !== "Light" ? message.theme.dark : message.theme.light);
    if (theme) {
      document.body.style.background = theme.pageBackground;
      document.body.style.color = theme.foreground;
    }
    controls.clear();
    root.replaceChildren();
    const page = document.createElement("main");
    page.className = "tl-page";
    page.dataset.pageName = message.pageName;
    for (const control of message.controls || []) page.append(build(control));
    root.append(page, status);
  }

  function applyPatch(message) {
    if (message.activationId !== activationId) return;
    for (const operation of message.operations || []) {
      const entry = controls.get(operation.controlId);
      if (!entry) continue;
      if (operation.operation === "SetProperty" && operation.value) {
        entry.properties[operation.property] = operation.value;
        entry.update();
        applyCommon(entry);
      } else if (operation.operation === "FocusControl" && entry.element.focus) {
        entry.element.focus();
      }
    }
  }

  function show(message, kind) {
    status.textContent = message;
    status.dataset.kind = kind;
  }

  function connect() {
    const scheme = location.protocol === "https:" ? "wss:" : "ws:";
    socket = new WebSocket(scheme + "//" + location.host + "/ws?v=" + ProtocolVersion);
    socket.addEventListener("open", () => {
      const hello = { message: "connect", protocolVersion: ProtocolVersion, queryString: location.search.replace(/^\?/, "") };
      if (credentials) Object.assign(hello, credentials);
      socket.send(JSON.stringify(hello));
    });
    socket.addEventListener("message", event => {
      let message;
      try { message = JSON.parse(event.data); } catch { return; }
      switch (message.message) {
        case "hello":
        case "page": renderPage(message); break;
        case "patch": applyPatch(message); break;
        case "eventResult": document.body.dataset.lastEvent = String(message.clientSequence); break;
        case "runtimeError": show(message.safeMessage || "The application reported an error.", "error"); break;
        case "sessionCredentials":
          credentials = { sessionIdentifier: message.sessionIdentifier, reconnectTicket: message.reconnectTicket };
          break;
        case "shutdown": show(message.text || "This session has ended.", "ended"); credentials = null; break;
      }
    });
    socket.addEventListener("close", () => {
      if (status.dataset.kind !== "ended") show("Disconnected.", "disconnected");
    });
  }

  connect();
})();
