// The PDFViewer's page: it follows the state the host publishes (polled from "state"), shows the
// served document with pdf.js, and reports load results, page and zoom changes and Save Copy
// requests through window.telsaren.postMessage("pdf", …), each with the generation and revision
// of the state it acted on.
import * as pdfjsLib from "./pdfjs/pdf.min.mjs";

globalThis.pdfjsLib = pdfjsLib;
const { EventBus, PDFLinkService, PDFViewer } = await import("./pdfjs/pdf_viewer.mjs");
pdfjsLib.GlobalWorkerOptions.workerSrc = new URL("pdfjs/pdf.worker.min.mjs", location.href).href;

const $ = id => document.getElementById(id);
const eventBus = new EventBus();
const linkService = new PDFLinkService({ eventBus });
const viewer = new PDFViewer({ container: $("viewport"), viewer: $("pages"), eventBus, linkService });
linkService.setViewer(viewer);

let state = { generation: -1, revision: -1 };
let requested = -1;
let task = null;

const post = (kind, values = {}) =>
  window.telsaren.postMessage("pdf", { generation: state.generation, revision: state.revision, kind, ...values });
const scaleValue = s => s.zoomMode === 1 ? "page-width" : s.zoomMode === 2 ? "page-fit" : String(s.zoom);

async function load(generation) {
  requested = generation;
  task?.destroy();
  task = pdfjsLib.getDocument({ url: `document/${generation}.pdf` });
  try {
    const doc = await task.promise;
    if (generation !== state.generation) return;
    eventBus.on("pagesinit", () => {
      viewer.currentScaleValue = scaleValue(state);
      post("ready", { pageCount: doc.numPages, effectiveZoom: viewer.currentScale });
    }, { once: true });
    viewer.setDocument(doc);
    linkService.setDocument(doc);
  } catch (error) {
    if (generation === state.generation)
      post("failed", { code: error?.name === "PasswordException" ? 2 : error?.name === "InvalidPDFException" ? 1 : 5 });
  }
}

function apply(next) {
  const previous = state;
  state = next;
  document.body.classList.toggle("bare", !next.toolbar);
  $("save").hidden = !next.download;
  for (const id of ["previous", "page", "next", "out", "in", "mode", "save"]) $(id).disabled = !next.loaded;
  const status = $("status");
  status.textContent = next.message || (next.loading ? status.dataset.loadingText : "");
  status.hidden = status.textContent === "";
  if (next.generation !== previous.generation) {
    task?.destroy();
    task = null;
    requested = -1;
    viewer.setDocument(null);
    linkService.setDocument(null);
  }
  if (next.hasDocument && next.loading && requested !== next.generation) load(next.generation);
  if (next.loaded && next.revision !== previous.revision) {
    const value = scaleValue(next);
    if (viewer.currentScaleValue !== value) viewer.currentScaleValue = value;
    if (next.pageIndex >= 0 && viewer.currentPageNumber !== next.pageIndex + 1) viewer.currentPageNumber = next.pageIndex + 1;
    $("mode").value = String(next.zoomMode);
  }
  $("page").value = next.loaded ? String(viewer.currentPageNumber) : "";
  $("count").textContent = next.loaded ? `/ ${next.pageCount}` : "";
  $("scale").textContent = next.loaded ? `${Math.round(viewer.currentScale * 100)}%` : "";
}

async function poll() {
  try {
    const response = await fetch("state", { cache: "no-store" });
    if (response.ok) apply(await response.json());
  } catch { }
  setTimeout(poll, 250);
}

eventBus.on("pagechanging", event => { if (state.loaded) post("page", { pageIndex: event.pageNumber - 1 }); });
eventBus.on("scalechanging", event => { if (state.loaded) post("effective", { effectiveZoom: event.scale }); });
const goTo = index => post("page", { pageIndex: Math.min(Math.max(index, 0), state.pageCount - 1) });
$("previous").onclick = () => goTo(viewer.currentPageNumber - 2);
$("next").onclick = () => goTo(viewer.currentPageNumber);
$("page").onchange = () => goTo(Number($("page").value) - 1);
const zoomBy = factor => post("zoom", { zoom: Math.min(Math.max(viewer.currentScale * factor, 0.1), 8), zoomMode: 0 });
$("in").onclick = () => zoomBy(1.25);
$("out").onclick = () => zoomBy(0.8);
$("mode").onchange = () => post("zoom", { zoom: state.zoom, zoomMode: Number($("mode").value) });
$("save").onclick = () => post("save");
poll();
