// Telsaren browser client (plain stand-in): connects to /ws, renders the page the host sends
// (hello/page), applies property patches, and sends the controls' events back to the app.
// It renders the common controls as plain HTML; controls it does not know show as a box
// with their type and name. A Canvas is an HTML canvas: the host paints it (canvasReady, then
// canvasFrame), or, when the page's canvas client image lists it, the canvas worker (019) loaded
// from /Client/canvas/runtime paints it in the browser; both give the same binary frame.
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
  let canvasGeneration = 0;
  let canvasWorker = null;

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
      case "Canvas":
        el = document.createElement("canvas");
        entry.canvas = true;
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
    startCanvases(message);
  }

  // The canvas worker's exports (019's WebCanvasWorkerExports), loaded once.
  function loadCanvasWorker() {
    canvasWorker = canvasWorker || (async () => {
      const { dotnet } = await import("/Client/canvas/runtime/dotnet.js");
      const runtime = await dotnet.create();
      const exports = await runtime.getAssemblyExports("Telsaren.WebCanvas.Worker.dll");
      return exports.WebCanvasWorkerExports;
    })();
    return canvasWorker;
  }

  function canvasMetrics(entry) {
    const scale = window.devicePixelRatio || 1;
    const width = entry.element.clientWidth || 300, height = entry.element.clientHeight || 200;
    entry.element.width = Math.round(width * scale);
    entry.element.height = Math.round(height * scale);
    return { width, height, scale };
  }

  // Canvases the page's client image lists are painted by the worker; the others by the host.
  async function startCanvases(message) {
    const activation = message.activationId;
    const client = message.canvasClient;
    const manifest = client && (client.pages || []).find(page => page.sourceId === message.pageSourceId);
    const clientCanvases = new Set(((manifest && manifest.canvases) || []).filter(canvas => canvas.type === "Canvas").map(canvas => canvas.id));
    for (const entry of controls.values()) {
      if (!entry.canvas || clientCanvases.has(entry.id)) continue;
      const { width, height, scale } = canvasMetrics(entry);
      canvasGeneration += 1;
      socket.send(JSON.stringify({ message: "canvasReady", activationId: String(activation), controlId: entry.id,
        clientGeneration: String(canvasGeneration), metricsRevision: "1", width, height, scaleFactor: scale }));
    }
    if (clientCanvases.size === 0) return;
    try {
      const worker = await loadCanvasWorker();
      const image = new Uint8Array(await (await fetch("/" + client.path)).arrayBuffer());
      // Image-asset handles are numbered as the host numbers them: names sorted, from 1.
      const handles = (message.images || []).map(image => image.logicalName)
        .sort((a, b) => a.toLowerCase().localeCompare(b.toLowerCase()))
        .map((name, index) => name + "\t" + (index + 1)).join("\n");
      const pageId = worker.CreatePage(image, message.pageSourceId, false, handles);
      const paint = entry => {
        drawCanvasFrame(entry.element, worker.Paint(pageId, entry.id));
        for (const output of JSON.parse(worker.DrainOutput(pageId) || "[]")) console.log(output.text ?? output.Text);
      };
      for (const id of clientCanvases) {
        const entry = controls.get(id);
        if (!entry || activationId !== activation) continue;
        const { width, height, scale } = canvasMetrics(entry);
        worker.SetMetrics(pageId, id, width, height, scale);
        paint(entry);
        entry.element.addEventListener("pointerdown", event => {
          worker.InvokePointerEvent(pageId, id, "Pressed", event.offsetX, event.offsetY);
          const state = JSON.parse(worker.GetStatus(pageId, id));
          if (state.refreshPending ?? state.RefreshPending) paint(entry);
        });
      }
    } catch (error) {
      show("The canvas worker could not start: " + error, "error");
    }
  }

  function canvasFrame(message) {
    const entry = controls.get(message.controlId);
    if (!entry || !entry.canvas || Number(message.activationId) !== activationId) return;
    drawCanvasFrame(entry.element, Uint8Array.from(atob(message.data), c => c.charCodeAt(0)));
  }

  // Draws one binary Canvas frame ("TWCF", WebCanvasGraphicsFrameBuilder's layout) on a canvas.
  function drawCanvasFrame(canvas, bytes) {
    const view = new DataView(bytes.buffer, bytes.byteOffset, bytes.byteLength);
    if (String.fromCharCode(...bytes.subarray(0, 4)) !== "TWCF" || bytes[4] !== 1) return;
    const scale = view.getFloat32(17, true), count = view.getInt32(21, true);
    let o = 29;
    const f = () => { const v = view.getFloat32(o, true); o += 4; return v; };
    const u8 = () => bytes[o++];
    const u16 = () => { const v = view.getUint16(o, true); o += 2; return v; };
    const u32 = () => { const v = view.getUint32(o, true); o += 4; return v; };
    const texts = [], decoder = new TextDecoder();
    for (let n = u16(); n > 0; n--) { const length = u16(); texts.push(decoder.decode(bytes.subarray(o, o + length))); o += length; }
    const ctx = canvas.getContext("2d");
    ctx.setTransform(1, 0, 0, 1, 0, 0);
    ctx.clearRect(0, 0, canvas.width, canvas.height);
    ctx.setTransform(scale, 0, 0, scale, 0, 0);
    let s = { colour: 0xff000000, opacity: 1, font: "sans-serif", size: 12, bold: false, italic: false };
    const stack = [];
    const css = argb => `rgba(${(argb >>> 16) & 255},${(argb >>> 8) & 255},${argb & 255},${(((argb >>> 24) & 255) / 255) * s.opacity})`;
    const style = () => {
      ctx.fillStyle = ctx.strokeStyle = css(s.colour);
      ctx.font = `${s.italic ? "italic " : ""}${s.bold ? "bold " : ""}${s.size}px ${s.font}`;
    };
    const shape = (fill, path) => { style(); ctx.beginPath(); path(); fill ? ctx.fill() : ctx.stroke(); };
    for (let i = 0; i < count; i++) {
      const op = u8();
      switch (op) {
        case 1: { const c = u32(); ctx.save(); ctx.setTransform(1, 0, 0, 1, 0, 0); ctx.fillStyle = css(c); ctx.fillRect(0, 0, canvas.width, canvas.height); ctx.restore(); break; }
        case 2: s.colour = u32(); break;
        case 3: ctx.lineWidth = f(); break;
        case 4: s.opacity = f(); break;
        case 5: case 10: case 11: case 12: case 13: case 45: case 46: { const v = u8(); if (op === 10) s.bold = !!v; if (op === 11) s.italic = !!v; break; }
        case 6: ctx.lineCap = ["butt", "round", "square"][u8()] || "butt"; break;
        case 7: ctx.lineJoin = ["miter", "round", "bevel"][u8()] || "miter"; break;
        case 8: s.font = texts[u16()]; break;
        case 9: s.size = f(); break;
        case 14: ctx.shadowColor = css(u32()); break;
        case 15: ctx.shadowOffsetX = f(); ctx.shadowOffsetY = f(); break;
        case 16: ctx.shadowBlur = f(); break;
        case 17: { const dash = []; for (let n = u8(); n > 0; n--) dash.push(f()); ctx.setLineDash(dash); break; }
        case 18: ctx.lineDashOffset = f(); break;
        case 47: f(); break;
        case 19: stack.push({ ...s }); ctx.save(); break;
        case 20: s = stack.pop() || s; ctx.restore(); break;
        case 21: ctx.translate(f(), f()); break;
        case 22: ctx.rotate(f()); break;
        case 23: ctx.scale(f(), f()); break;
        case 24: { const r = [f(), f(), f(), f()]; ctx.beginPath(); ctx.rect(...r); ctx.clip(); break; }
        case 25: ctx.clearRect(f(), f(), f(), f()); break;
        case 26: { const [x1, y1, x2, y2] = [f(), f(), f(), f()]; shape(false, () => { ctx.moveTo(x1, y1); ctx.lineTo(x2, y2); }); break; }
        case 27: case 28: case 57: { const r = [f(), f(), f(), f()]; shape(op === 28, () => ctx.rect(...r)); break; }
        case 29: case 30: case 58: { const r = [f(), f(), f(), f(), f()]; shape(op === 30, () => ctx.roundRect(...r)); break; }
        case 31: case 32: case 59: { const [x, y, w, h] = [f(), f(), f(), f()]; shape(op === 32, () => ctx.ellipse(x + w / 2, y + h / 2, Math.abs(w / 2), Math.abs(h / 2), 0, 0, 2 * Math.PI)); break; }
        case 33: case 34: case 60: { const [x, y, r] = [f(), f(), f()]; shape(op === 34, () => ctx.arc(x, y, Math.max(0, r), 0, 2 * Math.PI)); break; }
        case 35: case 36: { const [x, y, r, start, end] = [f(), f(), f(), f(), f()]; shape(op === 36, () => { if (op === 36) ctx.moveTo(x, y); ctx.arc(x, y, r, start, end); if (op === 36) ctx.closePath(); }); break; }
        case 48: case 49: { const [x, y, w, h, start, sweep] = [f(), f(), f(), f(), f(), f()]; shape(op === 49, () => { if (op === 49) ctx.moveTo(x + w / 2, y + h / 2); ctx.ellipse(x + w / 2, y + h / 2, w / 2, h / 2, 0, start, start + sweep); if (op === 49) ctx.closePath(); }); break; }
        case 37: case 38: { const points = []; for (let n = u16(); n > 0; n--) points.push([f(), f()]); shape(op === 38, () => { points.forEach(([x, y], k) => k ? ctx.lineTo(x, y) : ctx.moveTo(x, y)); ctx.closePath(); }); break; }
        case 39: case 40: case 53: { const text = texts[u16()], x = f(), y = f(); if (op !== 39) f(); if (op === 40) f(); style(); ctx.textBaseline = "top"; ctx.fillText(text, x, y); break; }
        case 41: case 54: { const r = [f(), f(), f(), f()], from = u32(), to = u32(), angle = f(); const g = ctx.createLinearGradient(r[0], r[1], r[0] + r[2], r[1]); g.addColorStop(0, css(from)); g.addColorStop(1, css(to)); ctx.fillStyle = g; ctx.fillRect(...r); void angle; break; }
        case 42: { const [x, y, r] = [f(), f(), f()], inner = u32(), outer = u32(); const g = ctx.createRadialGradient(x, y, 0, x, y, r); g.addColorStop(0, css(inner)); g.addColorStop(1, css(outer)); ctx.fillStyle = g; ctx.beginPath(); ctx.arc(x, y, r, 0, 2 * Math.PI); ctx.fill(); break; }
        case 43: u16(); f(); f(); break;
        case 44: u16(); f(); f(); f(); f(); break;
        case 61: u16(); for (let n = 0; n < 10; n++) f(); break;
        default: return; // paths and gradient stops are not drawn here; the rest of the frame stops
      }
    }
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
        case "canvasFrame": canvasFrame(message); break;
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
