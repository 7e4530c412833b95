// Browser Tab Mischief: from time to time asks SYSTEMS Desktop Pets, through its native messaging
// host, to send a pet to an inactive tab, and moves or closes that tab only when the pet got there.

// One request to the desktop program: true only when it answers {"ok":true}.
function ask(path) {
  return new Promise(resolve => chrome.runtime.sendNativeMessage("com.systems.desktop_pets", { path }, reply => {
    resolve(!chrome.runtime.lastError && !!reply && reply.ok === true);
  }));
}

// The screen point of a tab's middle, or of its close button, estimated from the window's position
// and width and the tab's index: tabs share the strip between a left margin and the buttons on the right.
function point(win, index, close) {
  const pitch = Math.min(240, Math.max(40, (win.width - 216) / win.tabs.length));
  const x = win.left + 16 + (close ? (index + 1) * pitch - 24 : (index + 0.5) * pitch);
  return "x=" + Math.round(x) + "&y=" + Math.round(win.top + 22);
}

async function play() {
  if (!(await ask("/ping"))) return;
  const tabs = await chrome.tabs.query({ active: false, pinned: false, windowType: "normal" });
  if (tabs.length === 0) return;
  const tab = tabs[Math.floor(Math.random() * tabs.length)];
  const win = await chrome.windows.get(tab.windowId, { populate: true });
  if ((await chrome.storage.local.get("closing")).closing && Math.random() < 0.5) {
    if (await ask("/gesture?" + point(win, tab.index, true) + "&kind=close")) await chrome.tabs.remove(tab.id);
    return;
  }
  // Another place among the window's unpinned tabs.
  const first = win.tabs.filter(t => t.pinned).length;
  if (win.tabs.length - first < 2) return;
  let index = first + Math.floor(Math.random() * (win.tabs.length - first - 1));
  if (index >= tab.index) index++;
  if (!(await ask("/gesture?" + point(win, tab.index, false) + "&kind=move"))) return;
  const moved = await chrome.tabs.move(tab.id, { index });
  await ask("/gesture?" + point(win, moved.index, false) + "&kind=carry");
}

// Closing tabs stays off until the toolbar button switches it on; the badge shows it is on.
function badge(closing) {
  chrome.action.setBadgeText({ text: closing ? "X" : "" });
}

chrome.storage.local.get("closing").then(saved => badge(saved.closing));
chrome.action.onClicked.addListener(async () => {
  const closing = !(await chrome.storage.local.get("closing")).closing;
  await chrome.storage.local.set({ closing });
  badge(closing);
});
chrome.alarms.get("play").then(alarm => alarm || chrome.alarms.create("play", { periodInMinutes: 2 }));
chrome.alarms.onAlarm.addListener(() => play().catch(() => {}));
