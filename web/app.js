'use strict';
// TravelGallery page: gallery, viewer, map, trips, search, Google Timeline, folder places, trash, refused requests.

const LANG = (new URLSearchParams(location.search).get('lang') || navigator.language || '').toLowerCase().startsWith('pl') ? 'pl' : 'en';

const TX = {
  pl: {
    gallery: 'Galeria', map: 'Mapa', trips: 'Podróże', search: 'Szukaj', google: 'Oś czasu Google', folders: 'Foldery',
    trash: 'Kosz', refused: 'Odrzucone', favOnly: 'tylko ulubione', count: '{0} {0|plik|pliki|plików}', rescan: 'Skanuj',
    reindex: 'Pełne przeindeksowanie', confirmReindex: 'Przeczytać od nowa wszystkie pliki? To może potrwać.',
    scanning: 'skan: {0} {1}/{2}', premium: 'Funkcja Premium — odblokowuje ją zakup w aplikacji na telefonie.',
    close: '✕', original: 'Oryginał', del: 'Usuń', confirmDel: 'Przenieść „{0}” do kosza?', select: 'Zaznacz',
    delSel: 'Usuń zaznaczone ({0})', confirmDelN: 'Przenieść do kosza {0} {0|plik|pliki|plików}?', fav: 'Ulubione',
    unfav: 'Usuń z ulubionych', note: 'Notatka', saveNote: 'Zapisz notatkę', saved: 'Zapisano', more: 'Więcej',
    fetchCloud: 'Pobierz z chmury i odczytaj', setPos: 'Ustaw pozycję', clearPos: 'Usuń pozycję',
    fromGoogle: 'Pozycja z osi czasu Google', noGoogle: 'Brak punktu osi czasu Google w ciągu godziny od czasu zdjęcia.',
    confirmGoogle: 'Ustawić pozycję {0}, {1} z osi czasu Google ({2} min od czasu zdjęcia)?',
    pickFile: 'Kliknij na mapie miejsce zdjęcia', pickHome: 'Kliknij na mapie miejsce domu',
    pickFolder: 'Kliknij na mapie miejsce folderu {0}', cancel: 'Anuluj', loading: 'wczytywanie…',
    taken: 'Data', place: 'Miejsce', dims: 'Wymiary', size: 'Rozmiar', dur: 'Czas', camera: 'Aparat', nodate: 'brak daty',
    cloud: 'plik jest tylko w chmurze', missing: 'brak pliku na dysku', v720: 'wersja 720p: {0}×{1}, {2}',
    thumbs: 'miniatury: {0}', level0: 'dokładnie', level1: 'normalnie', level2: 'szerzej', searchBtn: 'Szukaj',
    searchPh: 'Czego szukasz? np. plaża, pies, zachód słońca', hits: 'znaleziono: {0}', noHits: 'nic nie znaleziono',
    english: 'szukano jako: {0}', track: 'trasa Google', home: 'Dom', modeAuto: 'automatycznie', modeManual: 'ręcznie',
    modeOff: 'wyłączony', lat: 'szer.', lon: 'dług.', pickOnMap: 'Wskaż na mapie', radius: 'promień km', merge: 'łącz bliskie',
    save: 'Zapisz', homeAt: 'dom ({0}): {1}, {2} · plików przy domu: {3}', noHome: 'dom nieustalony',
    tripSum: 'wyjazdów: {0} · krajów: {1}', tripFiles: '{0} {0|dzień|dni|dni} · {1} {1|plik|pliki|plików} · {2} z pozycją', upload: 'Dodaj plik .json',
    showTrack: 'Pokaż trasę na mapie', replace: 'Zastąp', gSum: '{0} punktów, {1} miejsc · {2} – {3}',
    gNone: 'Brak danych osi czasu. Dodaj plik z eksportu Google Takeout (rozpakowany .json).',
    gDir: 'Pliki można też skopiować do: {0}', uploading: 'wysyłanie {0}…', confirmGDel: 'Usunąć {0}? (trafi do kosza)',
    done: 'Gotowe', foldersHelp: 'Miejsce folderu dostają zdjęcia bez własnej pozycji.', root: '(folder główny)',
    folderFiles: '{0} {0|plik|pliki|plików} · {1} z pozycją', folderSet: 'Ustaw miejsce', folderClear: 'Usuń miejsce',
    folderName: 'Nazwa miejsca (można zostawić pustą):', emptyTrash: 'Opróżnij kosz',
    confirmEmpty: 'Usunąć trwale wszystkie pliki z kosza?', emptied: 'usunięto trwale {0} {0|plik|pliki|plików} ({1})',
    trashSum: 'w koszu: {0}', restore: 'Przywróć', restored: 'Przywrócono', inWindows: 'w Koszu Windows',
    refSum: 'od {0}: odrzucono {1}, dziś {2}, w tygodniu {3}, adresów {4}', clear: 'Wyczyść', none: 'pusto',
    src_exif: 'EXIF', src_nazwa: 'z nazwy pliku', src_folder: 'z nazwy folderu', src_rok: 'tylko rok', src_plik: 'data pliku',
    src_google: 'oś czasu Google', src_recznie: 'ręcznie'
  },
  en: {
    gallery: 'Gallery', map: 'Map', trips: 'Trips', search: 'Search', google: 'Google Timeline', folders: 'Folders',
    trash: 'Trash', refused: 'Refused', favOnly: 'favourites only', count: '{0} {0|file|files|files}', rescan: 'Rescan',
    reindex: 'Full re-index', confirmReindex: 'Read all files again? This may take a while.',
    scanning: 'scan: {0} {1}/{2}', premium: 'Premium feature — unlocked by a purchase in the phone app.',
    close: '✕', original: 'Original', del: 'Delete', confirmDel: 'Move “{0}” to the trash?', select: 'Select',
    delSel: 'Delete selected ({0})', confirmDelN: 'Move {0} {0|file|files|files} to the trash?', fav: 'Favourite',
    unfav: 'Remove from favourites', note: 'Note', saveNote: 'Save note', saved: 'Saved', more: 'More',
    fetchCloud: 'Download from the cloud and read', setPos: 'Set position', clearPos: 'Clear position',
    fromGoogle: 'Position from Google Timeline', noGoogle: 'No Google Timeline point within an hour of the photo time.',
    confirmGoogle: 'Set position {0}, {1} from Google Timeline ({2} min from the photo time)?',
    pickFile: 'Click the place of the photo on the map', pickHome: 'Click your home on the map',
    pickFolder: 'Click the place of folder {0} on the map', cancel: 'Cancel', loading: 'loading…',
    taken: 'Date', place: 'Place', dims: 'Size', size: 'Bytes', dur: 'Length', camera: 'Camera', nodate: 'no date',
    cloud: 'the file is only in the cloud', missing: 'the file is missing on disk', v720: '720p copy: {0}×{1}, {2}',
    thumbs: 'thumbnails: {0}', level0: 'exact', level1: 'normal', level2: 'broad', searchBtn: 'Search',
    searchPh: 'What are you looking for? e.g. beach, dog, sunset', hits: 'found: {0}', noHits: 'nothing found',
    english: 'searched as: {0}', track: 'Google track', home: 'Home', modeAuto: 'automatic', modeManual: 'manual',
    modeOff: 'off', lat: 'lat', lon: 'lon', pickOnMap: 'Pick on map', radius: 'radius km', merge: 'merge close trips',
    save: 'Save', homeAt: 'home ({0}): {1}, {2} · files near home: {3}', noHome: 'home not known',
    tripSum: 'trips: {0} · countries: {1}', tripFiles: '{0} {0|day|days|days} · {1} {1|file|files|files} · {2} with position', upload: 'Add a .json file',
    showTrack: 'Show the track on the map', replace: 'Replace', gSum: '{0} points, {1} places · {2} – {3}',
    gNone: 'No timeline data. Add a file from a Google Takeout export (unzipped .json).',
    gDir: 'Files can also be copied to: {0}', uploading: 'uploading {0}…', confirmGDel: 'Delete {0}? (it goes to the trash)',
    done: 'Done', foldersHelp: 'Photos without a position of their own get the place of their folder.', root: '(top folder)',
    folderFiles: '{0} {0|file|files|files} · {1} with position', folderSet: 'Set place', folderClear: 'Clear place',
    folderName: 'Name of the place (may stay empty):', emptyTrash: 'Empty trash',
    confirmEmpty: 'Delete all files in the trash for good?', emptied: '{0} {0|file|files|files} deleted for good ({1})',
    trashSum: 'in the trash: {0}', restore: 'Restore', restored: 'Restored', inWindows: 'in the Windows Recycle Bin',
    refSum: 'since {0}: {1} refused, today {2}, this week {3}, addresses {4}', clear: 'Clear', none: 'empty',
    src_exif: 'EXIF', src_nazwa: 'from the file name', src_folder: 'from the folder name', src_rok: 'year only',
    src_plik: 'file date', src_google: 'Google Timeline', src_recznie: 'manual'
  }
};

// ---- helpers ----------------------------------------------------------------
const $ = s => document.querySelector(s);
const enc = encodeURIComponent;

// {0} is the argument, {0|one|few|many} the word form for that number (Polish rules; English gives few = many)
function t(k, ...a) {
  const s = TX[LANG][k] ?? TX.en[k] ?? k;
  return s.replace(/\{(\d)(?:\|([^}]*))?\}/g, (_, i, f) => {
    if (!f) return a[i];
    const n = Math.abs(a[i]), w = f.split('|');
    return n === 1 ? w[0] : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 12 || n % 100 > 14) ? w[1] : w[2];
  });
}

function h(tag, props, ...kids) {
  const e = document.createElement(tag);
  for (const k in props || {}) {
    if (k === 'dataset') Object.assign(e.dataset, props[k]);
    else if (k.startsWith('on')) e.addEventListener(k.slice(2), props[k]);
    else e[k] = props[k];
  }
  for (const c of kids) if (c != null && c !== false) e.append(c);
  return e;
}

function toast(msg, err) {
  const el = $('#toast');
  el.textContent = msg;
  el.className = err ? 'err' : '';
  el.hidden = false;
  clearTimeout(toast.tm);
  toast.tm = setTimeout(() => { el.hidden = true; }, err ? 6000 : 3000);
}
const fail = e => toast(e.message || String(e), true);

// GET when body is undefined, else POST (JSON, or the raw body when raw is set); throws the server's error text
async function api(path, body, raw) {
  const url = path + (path.includes('?') ? '&' : '?') + 'lang=' + LANG;
  const opt = body === undefined ? {} : raw ? { method: 'POST', body }
    : { method: 'POST', body: JSON.stringify(body), headers: { 'Content-Type': 'application/json' } };
  const r = await fetch(url, opt);
  let j = null;
  try { j = await r.json(); } catch (e) { /* not JSON */ }
  if (!r.ok) throw new Error((j && j.error) || 'HTTP ' + r.status);
  return j;
}

function fmtBytes(b) {
  if (!(b > 0)) return '0 B';
  const u = ['B', 'KB', 'MB', 'GB', 'TB'];
  const i = Math.min(u.length - 1, Math.floor(Math.log(b) / Math.log(1024)));
  return (b / Math.pow(1024, i)).toLocaleString(LANG, { maximumFractionDigits: i ? 1 : 0 }) + ' ' + u[i];
}
function fmtDur(s) {
  s = Math.round(s || 0);
  const m = Math.floor(s / 60);
  return (m >= 60 ? Math.floor(m / 60) + ':' + String(m % 60).padStart(2, '0') : m) + ':' + String(s % 60).padStart(2, '0');
}
const fmtTime = s => s ? String(s).replace('T', ' ').slice(0, 16) : '';
const num = v => parseFloat(String(v).replace(',', '.'));
const srcText = s => TX[LANG]['src_' + s] ? t('src_' + s) : s;
const fileName = m => m.rel.slice(m.rel.lastIndexOf('/') + 1);
const folderOf = rel => rel.includes('/') ? rel.slice(0, rel.lastIndexOf('/')) : '';

// Google Timeline times are local minutes since 2000-01-01
const EPOCH = Date.UTC(2000, 0, 1);
function minutesOf(ts) {
  const [d, tm] = ts.split('T');
  const [y, mo, da] = d.split('-').map(Number);
  const [hh, mi] = (tm || '0:0').split(':').map(Number);
  return (Date.UTC(y, mo - 1, da, hh, mi) - EPOCH) / 60000;
}
const fmtMin = m => m ? new Date(EPOCH + m * 60000).toISOString().slice(0, 16).replace('T', ' ') : '–';

// web mercator, normalized to 0..1
function proj(lat, lon) {
  const s = Math.sin(Math.max(-85.05, Math.min(85.05, lat)) * Math.PI / 180);
  return [(lon + 180) / 360, 0.5 - Math.log((1 + s) / (1 - s)) / (4 * Math.PI)];
}
const unproj = (x, y) => [Math.atan(Math.sinh(Math.PI * (1 - 2 * y))) * 180 / Math.PI, x * 360 - 180];

// ---- state, usage ---------------------------------------------------------------
const S = { items: [], byId: {}, geo: [], premium: false, favOnly: false, subset: null, view: '', dirty: true, pick: null, track: null };
const M = { z: 2, x: 0.5, y: 0.5, prov: null, provs: null, tiles: new Map(), fitted: false, trackOn: false, drag: null };
const USE = {};

function use(k) { USE['web_' + k] = (USE['web_' + k] || 0) + 1; }

function sendUsage() {
  if (!Object.keys(USE).length) return;
  const body = JSON.stringify({
    f: USE,
    s: { web_lang: LANG, web_favonly: S.favOnly, web_track: M.trackOn, web_map: M.prov ? M.prov.id : 'none' }
  });
  for (const k in USE) delete USE[k];
  fetch('/api/usage?lang=' + LANG, { method: 'POST', body, keepalive: true, headers: { 'Content-Type': 'application/json' } })
    .catch(() => {});
}

async function loadPayload() {
  const j = await api('/api/payload');
  S.premium = !!j.premium;
  $('#ver').textContent = j.version ? 'v' + j.version : '';
  const key = m => m.t || '';
  S.items = (j.items || []).sort((a, b) => key(a) < key(b) ? 1 : key(a) > key(b) ? -1 : 0);
  S.byId = {};
  S.geo = [];
  for (const m of S.items) {
    S.byId[m.id] = m;
    if (m.lat != null && m.lon != null) {
      [m._x, m._y] = proj(m.lat, m.lon);
      S.geo.push(m);
    }
  }
  S.dirty = true;
  if (S.view === 'gallery' && $('#viewer').hidden) renderGallery();
  if (S.view === 'map') mapRender();
}

// ---- views ------------------------------------------------------------------------
const VIEWS = ['gallery', 'map', 'trips', 'search', 'google', 'folders', 'trash', 'refused'];
const PREM = new Set(['map', 'trips', 'google', 'folders']);
const OPEN = {
  gallery: () => { if (S.dirty) renderGallery(); },
  map: openMap, trips: openTrips, search: openSearch, google: openGoogle, folders: openFolders, trash: openTrash, refused: openRefused
};

function go(v) {
  if (location.hash === '#' + v) show(v);
  else location.hash = v;
}

function show(v) {
  if (!VIEWS.includes(v)) v = 'gallery';
  if (S.pick && v !== 'map') { S.pick = null; pickBar(); }
  S.view = v;
  use(v);
  for (const x of VIEWS) $('#v-' + x).hidden = x !== v;
  for (const a of document.querySelectorAll('#nav a')) a.classList.toggle('on', a.getAttribute('href') === '#' + v);
  const sec = $('#v-' + v);
  if (PREM.has(v)) {
    sec.querySelector('.prem').textContent = t('premium');
    sec.querySelector('.prem').hidden = S.premium;
    sec.querySelector('.pbody').hidden = !S.premium;
    if (!S.premium) return;
  }
  OPEN[v]();
}

// ---- gallery ------------------------------------------------------------------------
function galleryList() {
  let l = S.items;
  if (S.subset) l = l.filter(m => S.subset.ids.has(m.id));
  if (S.favOnly) l = l.filter(m => m.fav);
  return l;
}

function renderGallery() {
  S.dirty = false;
  const l = galleryList();
  $('#count').textContent = t('count', l.length);
  $('#subset').hidden = !S.subset;
  if (S.subset) $('#subset span').textContent = S.subset.label;
  grid($('#grid'), l);
}

function cell(m) {
  return h('div', { className: 'cell' + (m.fav ? ' fav' : '') + (SEL.has(m.id) ? ' sel' : ''), tabIndex: 0, dataset: { id: m.id } },
    h('img', { loading: 'lazy', src: '/api/thumb?id=' + m.id + '&s=200', alt: '' }),
    m.k === 'v' ? h('span', { className: 'dur' }, '▶ ' + fmtDur(m.dur)) : null);
}

// fills a grid in batches of 150 cells as the end comes into view
function grid(el, list) {
  if (el._io) el._io.disconnect();
  el.textContent = '';
  el._list = list;
  const end = h('div', { className: 'gend' });
  el.append(end);
  let n = 0;
  el._io = new IntersectionObserver(es => {
    if (!es[0].isIntersecting || n >= list.length) return;
    const f = document.createDocumentFragment();
    for (const stop = Math.min(list.length, n + 150); n < stop; n++) if (!list[n]._gone) f.append(cell(list[n]));
    end.before(f);
    el._io.unobserve(end);
    el._io.observe(end);
  }, { root: $('main'), rootMargin: '800px' });
  el._io.observe(end);
}

function gridClick(e) {
  const c = e.target.closest('.cell');
  if (!c) return;
  if (S.sel && this.id === 'grid') {
    if (!SEL.delete(c.dataset.id)) SEL.add(c.dataset.id);
    c.classList.toggle('sel', SEL.has(c.dataset.id));
    selBar();
    return;
  }
  const ids = this._list.filter(m => !m._gone).map(m => m.id);
  openViewer(ids, Math.max(0, ids.indexOf(c.dataset.id)));
}

// selection mode: a click marks a thumbnail instead of opening it; the marked files are deleted together
const SEL = new Set();
function selMode(on) {
  S.sel = on;
  SEL.clear();
  for (const c of document.querySelectorAll('.cell.sel')) c.classList.remove('sel');
  $('#selBtn').classList.toggle('on', on);
  selBar();
}
function selBar() {
  $('#selDel').hidden = !S.sel;
  $('#selDel').disabled = !SEL.size;
  $('#selDel').textContent = t('delSel', SEL.size);
}

async function scan(full) {
  if (full && !confirm(t('confirmReindex'))) return;
  use(full ? 'scan_full' : 'scan');
  try {
    await api('/api/scan', { full });
    S.scanning = true;
    poll();
  } catch (e) { fail(e); }
}

// scan status while a scan or the thumbnail prewarm runs; the payload is reloaded when a scan ends
async function poll() {
  clearTimeout(S.pollTm);
  let j;
  try { j = await api('/api/status'); } catch (e) { return; }
  const sc = j.scan || {};
  $('#scanStat').textContent = sc.running ? t('scanning', sc.phase, sc.done, sc.total) : (j.thumbs || '');
  if (sc.running) S.scanning = true;
  else if (S.scanning) { S.scanning = false; loadPayload().catch(fail); }
  if (sc.running || j.thumbs) S.pollTm = setTimeout(poll, sc.running ? 1500 : 5000);
}

// ---- viewer ----------------------------------------------------------------------
const V = { ids: [], i: 0, seq: 0 };
const cur = () => S.byId[V.ids[V.i]];

function openViewer(ids, i) {
  V.ids = ids;
  V.i = i;
  $('#viewer').hidden = false;
  document.body.classList.add('noscroll');
  use('viewer');
  showItem();
}

function closeViewer() {
  $('#viewer').hidden = true;
  $('#vMedia').textContent = '';
  document.body.classList.remove('noscroll');
  if (S.dirty && S.view === 'gallery') renderGallery();
}

function step(d) {
  const n = V.i + d;
  if (n < 0 || n >= V.ids.length) return;
  V.i = n;
  showItem();
}

function metaRow(dl, k, v) { if (v) dl.append(h('dt', null, t(k)), h('dd', null, v)); }

async function showItem() {
  const m = cur();
  if (!m) { closeViewer(); return; }
  const seq = ++V.seq;
  $('#vTitle').textContent = fileName(m) + '  ·  ' + (V.i + 1) + '/' + V.ids.length;
  const media = $('#vMedia');
  media.textContent = '';
  if (m.k !== 'v') media.append(h('img', { src: '/api/thumb?id=' + m.id + '&s=1400', alt: '' }));
  const dl = $('#vMeta');
  dl.textContent = '';
  metaRow(dl, 'taken', m.t ? fmtTime(m.t) + (m.ds ? ' (' + srcText(m.ds) + ')' : '') : t('nodate'));
  metaRow(dl, 'place', [m.place, m.lat != null ? m.lat.toFixed(5) + ', ' + m.lon.toFixed(5) : '', m.gs ? '(' + srcText(m.gs) + ')' : '']
    .filter(Boolean).join(' '));
  metaRow(dl, 'dims', m.w ? m.w + '×' + m.h : '');
  metaRow(dl, 'size', fmtBytes(m.size));
  metaRow(dl, 'dur', m.k === 'v' && m.dur ? fmtDur(m.dur) : '');
  metaRow(dl, 'camera', m.cam);
  $('#vFav').textContent = m.fav ? '★ ' + t('unfav') : '☆ ' + t('fav');
  $('#vOrig').href = '/api/file?id=' + m.id;
  $('#vNote').value = m.note || '';
  $('#vPrem').hidden = !S.premium;
  $('#vClearPos').hidden = m.lat == null;
  $('#vExif').textContent = '';
  $('#vMore').hidden = false;
  $('#vFetch').hidden = true;
  $('#vInfo').textContent = t('loading');
  let info = null;
  try { info = await api('/api/info?id=' + m.id); } catch (e) { if (seq === V.seq) $('#vInfo').textContent = e.message; }
  if (seq !== V.seq) return;
  // a video plays the 720p copy when the server has one (info.wersja720), else the original
  if (m.k === 'v') {
    media.append(h('video', {
      src: '/api/file?id=' + m.id + (info && info.wersja720 ? '&v=720' : ''), poster: '/api/thumb?id=' + m.id + '&s=1400',
      controls: true, autoplay: true, playsInline: true
    }));
  }
  if (info) {
    const v = info.wersja720;
    $('#vInfo').textContent = [
      info.wChmurze && t('cloud'), info.brakPliku && t('missing'),
      v && t('v720', v.w, v.h, fmtBytes(v.bajty)),
      (info.miniatury || []).length && t('thumbs', info.miniatury.map(x => x.px).join(', ') + ' px')
    ].filter(Boolean).join(' · ');
  }
}

async function moreInfo(fetchCloud) {
  const m = cur();
  use('exif');
  try {
    const j = await api('/api/info?id=' + m.id + '&exif=1' + (fetchCloud ? '&pobierz=1' : ''));
    if (cur() !== m) return;
    $('#vFetch').hidden = !j.trzebaPobrac;
    $('#vMore').hidden = true;
    const tb = $('#vExif');
    tb.textContent = '';
    for (const r of j.dane || []) tb.append(h('tr', null, h('th', null, r.k), h('td', null, r.v)));
  } catch (e) { fail(e); }
}

async function toggleFav() {
  const m = cur();
  try {
    await api('/api/fav', { ids: [m.id], on: !m.fav });
    m.fav = !m.fav;
    use('fav');
    $('#vFav').textContent = m.fav ? '★ ' + t('unfav') : '☆ ' + t('fav');
    for (const c of document.querySelectorAll('.cell[data-id="' + m.id + '"]')) c.classList.toggle('fav', m.fav);
  } catch (e) { fail(e); }
}

async function saveNote() {
  const m = cur(), note = $('#vNote').value;
  try {
    await api('/api/note', { id: m.id, note });
    m.note = note;
    use('note');
    toast(t('saved'));
  } catch (e) { fail(e); }
}

// moves the files to the trash after asking; they leave the page's lists. True when some were deleted.
async function del(ids, question) {
  if (!confirm(question)) return false;
  let r;
  try { r = await api('/api/delete', { ids }); } catch (e) { fail(e); return false; }
  const bad = new Set((r.errors || []).map(x => x.id));
  if (bad.size) toast(r.errors.map(x => x.error).join(' · '), true);
  if (!r.deleted) return false;
  use('delete');
  for (const id of ids) {
    const m = S.byId[id];
    if (!m || bad.has(id)) continue;
    m._gone = true;
    delete S.byId[id];
    for (const c of document.querySelectorAll('.cell[data-id="' + id + '"]')) c.remove();
  }
  S.items = S.items.filter(m => !m._gone);
  S.geo = S.geo.filter(m => !m._gone);
  $('#count').textContent = t('count', galleryList().length);
  return true;
}

async function deleteItem() {
  const m = cur();
  if (!await del([m.id], t('confirmDel', fileName(m))) || !m._gone) return;
  V.ids.splice(V.i, 1);
  if (V.i >= V.ids.length) V.i--;
  if (V.ids.length) showItem(); else closeViewer();
}

async function setLocation(body) {
  try {
    await api('/api/location', body);
    use('location');
    await loadPayload();
    if (!$('#viewer').hidden) showItem();
  } catch (e) { fail(e); }
}

function pickPosition() {
  const keep = { ids: V.ids, i: V.i, view: S.view }, id = V.ids[V.i];
  const back = () => { go(keep.view); openViewer(keep.ids, keep.i); };
  closeViewer();
  startPick(t('pickFile'), back, (lat, lon) => { back(); setLocation({ ids: [id], lat, lon, src: '' }); });
}

// the Google Timeline point nearest in time to the photo, within an hour
async function positionFromGoogle() {
  const m = cur();
  if (!m.t) { toast(t('noGoogle'), true); return; }
  let tr;
  try { tr = await loadTrack(); } catch (e) { fail(e); return; }
  const want = minutesOf(m.t);
  let lo = 0, hi = tr.n - 1;
  while (lo < hi) { const mid = (lo + hi) >> 1; if (tr.T[mid] < want) lo = mid + 1; else hi = mid; }
  let best = -1;
  for (const i of [lo - 1, lo]) if (i >= 0 && i < tr.n && (best < 0 || Math.abs(tr.T[i] - want) < Math.abs(tr.T[best] - want))) best = i;
  const diff = best < 0 ? Infinity : Math.abs(tr.T[best] - want);
  if (diff > 60) { toast(t('noGoogle'), true); return; }
  const lat = tr.LA[best] / 1e5, lon = tr.LO[best] / 1e5;
  if (confirm(t('confirmGoogle', lat.toFixed(5), lon.toFixed(5), Math.round(diff)))) setLocation({ ids: [m.id], lat, lon, src: 'google' });
}

// ---- map -------------------------------------------------------------------------------
const maxZ = () => M.prov ? M.prov.maxNative : 19;
const clamp01 = v => Math.max(0, Math.min(1, v));

async function openMap() {
  if (!M.provs) {
    try { M.provs = (await api('/api/tiles')).providers || []; } catch (e) { fail(e); M.provs = []; }
    const sel = $('#prov');
    for (const p of M.provs) sel.append(h('option', { value: p.id }, LANG === 'pl' ? p.name : p.nameEn));
    const saved = localStorage.getItem('tg_prov');
    setProvider(M.provs.find(p => p.id === saved) || M.provs[0]);
  }
  if (!M.fitted) { mapFit(S.geo); M.fitted = true; }
  pickBar();
  if (M.trackOn) loadTrack().then(mapRender, fail);
  mapRender();
}

function setProvider(p) {
  M.prov = p || null;
  if (!p) return;
  $('#prov').value = p.id;
  localStorage.setItem('tg_prov', p.id);
  $('#attr').textContent = p.attr || '';
  $('#tiles').classList.toggle('dim', !!p.dimMap);
  M.z = Math.min(M.z, maxZ());
  mapRender();
}

function mapFit(list) {
  if (!list.length) return;
  const box = $('#mapbox');
  let a = 1, b = 0, c = 1, d = 0;
  for (const m of list) { a = Math.min(a, m._x); b = Math.max(b, m._x); c = Math.min(c, m._y); d = Math.max(d, m._y); }
  let z = Math.min(maxZ(), 15);
  while (z > 1 && ((b - a) * 256 * (1 << z) > box.clientWidth * 0.9 || (d - c) * 256 * (1 << z) > box.clientHeight * 0.9)) z--;
  Object.assign(M, { z, x: (a + b) / 2, y: (c + d) / 2 });
}

function mapRender() {
  if (!M.raf) M.raf = requestAnimationFrame(() => { M.raf = 0; if (S.view === 'map') mapDraw(); });
}

function mapDraw() {
  const box = $('#mapbox'), w = box.clientWidth, hh = box.clientHeight, n = 1 << M.z, ws = 256 * n;
  const x0 = M.x * ws - w / 2, y0 = M.y * ws - hh / 2;
  // tiles: reuse the images already placed, drop the ones out of view
  const want = new Set();
  if (M.prov) {
    for (let ty = Math.max(0, Math.floor(y0 / 256)); ty <= Math.min(n - 1, Math.floor((y0 + hh) / 256)); ty++) {
      for (let tx = Math.max(0, Math.floor(x0 / 256)); tx <= Math.min(n - 1, Math.floor((x0 + w) / 256)); tx++) {
        const k = M.prov.id + '/' + M.z + '/' + tx + '/' + ty;
        want.add(k);
        let img = M.tiles.get(k);
        if (!img) {
          img = h('img', { className: 'tile', draggable: false, alt: '', src: '/api/tile?p=' + enc(M.prov.id) + '&z=' + M.z + '&x=' + tx + '&y=' + ty });
          M.tiles.set(k, img);
          $('#tiles').append(img);
        }
        img.style.transform = 'translate(' + Math.round(tx * 256 - x0) + 'px,' + Math.round(ty * 256 - y0) + 'px)';
      }
    }
  }
  for (const [k, img] of M.tiles) if (!want.has(k)) { img.remove(); M.tiles.delete(k); }
  // markers: photos grouped in 44 px cells, shown with their count
  const cells = new Map();
  for (const m of S.geo) {
    const px = m._x * ws - x0, py = m._y * ws - y0;
    if (px < -30 || py < -30 || px > w + 30 || py > hh + 30) continue;
    const k = Math.floor(px / 44) + ',' + Math.floor(py / 44);
    let c = cells.get(k);
    if (!c) cells.set(k, c = { x: 0, y: 0, items: [] });
    c.items.push(m);
    c.x += px;
    c.y += py;
  }
  const marks = $('#marks');
  marks.textContent = '';
  for (const c of cells.values()) {
    const mk = h('div', { className: 'mk' }, c.items.length > 1 ? String(c.items.length) : '');
    mk.style.left = c.x / c.items.length + 'px';
    mk.style.top = c.y / c.items.length + 'px';
    mk._c = c;
    marks.append(mk);
  }
  drawTrack(w, hh, x0, y0, ws);
}

function drawTrack(w, hh, x0, y0, ws) {
  const cv = $('#trackCv');
  if (cv.width !== w || cv.height !== hh) { cv.width = w; cv.height = hh; }
  const g = cv.getContext('2d');
  g.clearRect(0, 0, w, hh);
  const tr = S.track;
  if (!M.trackOn || !tr) return;
  g.strokeStyle = '#3aa0ff';
  g.lineWidth = 2;
  g.beginPath();
  let lx = -1e9, ly = -1e9;
  for (let i = 0; i < tr.n; i++) {
    const px = tr.X[i] * ws - x0, py = tr.Y[i] * ws - y0;
    const gap = i === 0 || tr.T[i] - tr.T[i - 1] > 120;
    if (!gap && Math.abs(px - lx) + Math.abs(py - ly) < 2) continue;
    if (gap) g.moveTo(px, py); else g.lineTo(px, py);
    lx = px;
    ly = py;
  }
  g.stroke();
}

// the whole Google track, decoded from [minutes, lat*1e5, lon*1e5] deltas
async function loadTrack() {
  if (S.track) return S.track;
  const p = (await api('/api/google')).p || [];
  const n = p.length / 3, T = new Float64Array(n), LA = new Int32Array(n), LO = new Int32Array(n);
  const X = new Float64Array(n), Y = new Float64Array(n);
  let m = 0, la = 0, lo = 0;
  for (let i = 0; i < n; i++) {
    m += p[3 * i]; la += p[3 * i + 1]; lo += p[3 * i + 2];
    T[i] = m; LA[i] = la; LO[i] = lo;
    [X[i], Y[i]] = proj(la / 1e5, lo / 1e5);
  }
  S.track = { n, T, LA, LO, X, Y };
  return S.track;
}

function zoomAt(px, py, dz) {
  const z = Math.max(1, Math.min(maxZ(), M.z + dz));
  if (z === M.z) return;
  const box = $('#mapbox'), dx = px - box.clientWidth / 2, dy = py - box.clientHeight / 2;
  const ws = 256 * (1 << M.z), ws2 = 256 * (1 << z);
  M.x = clamp01(M.x + dx / ws - dx / ws2);
  M.y = clamp01(M.y + dy / ws - dy / ws2);
  M.z = z;
  mapRender();
}

function markerClick(e) {
  const mk = e.target.closest('.mk');
  if (!mk) return;
  const c = mk._c, box = $('#mapbox'), ws = 256 * (1 << M.z);
  // a group is centred and zoomed into; a single photo (or a group at the last zoom) opens the viewer
  if (c.items.length > 1 && M.z < maxZ()) {
    M.x = clamp01(M.x + (c.x / c.items.length - box.clientWidth / 2) / ws);
    M.y = clamp01(M.y + (c.y / c.items.length - box.clientHeight / 2) / ws);
    M.z = Math.min(maxZ(), M.z + 2);
    mapRender();
  } else {
    openViewer(c.items.map(m => m.id), 0);
  }
}

function mapEvents() {
  const box = $('#mapbox');
  box.addEventListener('pointerdown', e => {
    if (e.target.closest('.mk')) return;
    M.drag = { x: e.clientX, y: e.clientY, moved: false };
    box.setPointerCapture(e.pointerId);
  });
  box.addEventListener('pointermove', e => {
    const d = M.drag;
    if (!d) return;
    const dx = e.clientX - d.x, dy = e.clientY - d.y;
    if (!d.moved && Math.abs(dx) + Math.abs(dy) < 5) return;
    d.moved = true;
    const ws = 256 * (1 << M.z);
    M.x = clamp01(M.x - dx / ws);
    M.y = clamp01(M.y - dy / ws);
    d.x = e.clientX;
    d.y = e.clientY;
    mapRender();
  });
  box.addEventListener('pointerup', e => {
    const d = M.drag;
    M.drag = null;
    if (!d || d.moved || !S.pick) return;
    const r = box.getBoundingClientRect(), ws = 256 * (1 << M.z);
    const [lat, lon] = unproj(M.x + (e.clientX - r.left - r.width / 2) / ws, M.y + (e.clientY - r.top - r.height / 2) / ws);
    const p = S.pick;
    S.pick = null;
    pickBar();
    p.cb(lat, lon);
  });
  box.addEventListener('wheel', e => {
    e.preventDefault();
    const r = box.getBoundingClientRect();
    zoomAt(e.clientX - r.left, e.clientY - r.top, e.deltaY < 0 ? 1 : -1);
  }, { passive: false });
  box.addEventListener('dblclick', e => {
    const r = box.getBoundingClientRect();
    zoomAt(e.clientX - r.left, e.clientY - r.top, 1);
  });
  $('#marks').addEventListener('click', markerClick);
  $('#zin').onclick = () => zoomAt(box.clientWidth / 2, box.clientHeight / 2, 1);
  $('#zout').onclick = () => zoomAt(box.clientWidth / 2, box.clientHeight / 2, -1);
  $('#prov').onchange = e => setProvider(M.provs.find(p => p.id === e.target.value));
  $('#trackOn').onchange = e => {
    M.trackOn = e.target.checked;
    if (M.trackOn) { use('track'); loadTrack().then(mapRender, fail); }
    mapRender();
  };
  $('#pickCancel').onclick = () => { const p = S.pick; S.pick = null; pickBar(); p.back(); };
}

// picking a point on the map: cb(lat, lon) on a click, back() on cancel
function startPick(text, back, cb) {
  S.pick = { text, back, cb };
  go('map');
  pickBar();
}

function pickBar() {
  $('#pickBar').hidden = !S.pick;
  $('#pickText').textContent = S.pick ? S.pick.text : '';
  $('#mapbox').classList.toggle('picking', !!S.pick);
}

// ---- trips ------------------------------------------------------------------------------
function homeForm() {
  const b = { mode: $('#hMode').value, radius: num($('#hRadius').value), merge: $('#hMerge').checked };
  const lat = num($('#hLat').value), lon = num($('#hLon').value);
  if (!isNaN(lat) && !isNaN(lon)) Object.assign(b, { lat, lon });
  return b;
}

async function saveHome(b) {
  try {
    await api('/api/home', b);
    use('home');
    toast(t('saved'));
  } catch (e) { fail(e); }
}

async function openTrips() {
  const list = $('#tripList');
  list.textContent = t('loading');
  let j;
  try { j = await api('/api/trips'); } catch (e) { list.textContent = e.message; return; }
  const hm = j.home || {}, trips = j.trips || [];
  $('#hMode').value = hm.mode || 'auto';
  $('#hLat').value = hm.lat != null ? hm.lat.toFixed(5) : '';
  $('#hLon').value = hm.lon != null ? hm.lon.toFixed(5) : '';
  $('#hRadius').value = hm.radius != null ? hm.radius : '';
  $('#hMerge').checked = !!hm.merge;
  $('#homeInfo').textContent = hm.lat != null ? t('homeAt', hm.src, hm.lat.toFixed(4), hm.lon.toFixed(4), hm.near || 0) : t('noHome');
  $('#tripSum').textContent = t('tripSum', trips.length, j.countries >= 0 ? j.countries : '?');
  list.textContent = '';
  for (const tr of trips) {
    const label = tr.label || tr.places || '?';
    list.append(h('div', {
      className: 'card', onclick: () => {
        S.subset = { label, ids: new Set(tr.ids || []) };
        S.dirty = true;
        go('gallery');
      }
    },
    tr.thumb ? h('img', { loading: 'lazy', src: '/api/thumb?id=' + tr.thumb + '&s=400', alt: '' }) : null,
    h('b', null, label),
    h('div', null, String(tr.from).slice(0, 10) + ' – ' + String(tr.to).slice(0, 10)),
    h('div', { className: 'muted' }, t('tripFiles', tr.days, tr.files, tr.withGeo)),
    tr.places && tr.places !== label ? h('div', { className: 'muted' }, tr.places) : null));
  }
}

// ---- search -----------------------------------------------------------------------------
async function openSearch() {
  $('#q').focus();
  if ($('#sInfo').textContent) return;
  try { $('#sInfo').textContent = (await api('/api/status')).contentText || ''; } catch (e) { /* shown on search */ }
}

async function doSearch(e) {
  e.preventDefault();
  const q = $('#q').value.trim();
  if (!q) return;
  use('search_query');
  $('#sInfo').textContent = t('loading');
  let j;
  try { j = await api('/api/search?q=' + enc(q) + '&level=' + $('#level').value); } catch (err) { $('#sInfo').textContent = err.message; return; }
  if (j.hits === null) {
    $('#sInfo').textContent = j.text;
    grid($('#sgrid'), []);
    return;
  }
  const list = j.hits.map(x => S.byId[x.id]).filter(Boolean);
  $('#sInfo').textContent = (list.length ? t('hits', list.length) : t('noHits')) +
    (j.english && j.english.toLowerCase() !== q.toLowerCase() ? ' · ' + t('english', j.english) : '');
  grid($('#sgrid'), list);
}

// ---- Google Timeline --------------------------------------------------------------------
async function openGoogle() {
  clearTimeout(S.gTm);
  let j;
  try { j = await api('/api/google/files'); } catch (e) { $('#gErr').textContent = e.message; return; }
  $('#gSum').textContent = (j.points || j.visits ? t('gSum', j.points, j.visits, fmtMin(j.from), fmtMin(j.to)) : t('gNone')) +
    (j.loading ? ' · ' + t('loading') : '');
  $('#gErr').textContent = j.error || '';
  $('#gDir').textContent = j.dir ? t('gDir', j.dir) : '';
  const tb = h('table', { className: 'list' });
  for (const f of j.files || []) {
    tb.append(h('tr', null,
      h('td', null, h('b', null, f.name), h('div', { className: 'muted' }, fmtBytes(f.size) + ' · ' + fmtTime(f.modified) + (f.format ? ' · ' + f.format : ''))),
      h('td', null, f.points != null ? t('gSum', f.points, f.visits, fmtMin(f.from), fmtMin(f.to)) : '', f.error ? h('div', { className: 'err' }, f.error) : null),
      h('td', { className: 'acts' },
        h('button', { onclick: () => { S.gReplace = f.name; $('#gFile').click(); } }, t('replace')),
        h('button', { className: 'danger', onclick: () => googleDelete(f.name) }, t('del')))));
  }
  const box = $('#gFiles');
  box.textContent = '';
  box.append(tb);
  if (j.loading && S.view === 'google') S.gTm = setTimeout(openGoogle, 2000);
}

async function googleUpload(file, replace) {
  toast(t('uploading', file.name));
  try {
    await api('/api/google/upload?name=' + enc(file.name) + (replace ? '&replace=' + enc(replace) : ''), file, true);
    use('google_upload');
    S.track = null;
    toast(t('done'));
  } catch (e) { fail(e); }
  openGoogle();
}

async function googleDelete(name) {
  if (!confirm(t('confirmGDel', name))) return;
  try {
    await api('/api/google/delete', { name });
    use('google_delete');
    S.track = null;
  } catch (e) { fail(e); }
  openGoogle();
}

// ---- folder places ------------------------------------------------------------------------
function openFolders() {
  const fs = new Map();
  for (const m of S.items) {
    const k = folderOf(m.rel);
    let f = fs.get(k);
    if (!f) fs.set(k, f = { n: 0, geo: 0, place: '' });
    f.n++;
    if (m.lat != null) { f.geo++; f.place = f.place || m.place || ''; }
  }
  const tb = h('table', { className: 'list' });
  for (const k of [...fs.keys()].sort()) {
    const f = fs.get(k);
    tb.append(h('tr', null,
      h('td', null, h('b', null, k || t('root')), h('div', { className: 'muted' }, t('folderFiles', f.n, f.geo) + (f.place ? ' · ' + f.place : ''))),
      h('td', { className: 'acts' },
        h('button', { onclick: () => pickFolder(k) }, t('folderSet')),
        h('button', { onclick: () => folderPlace({ folder: k, clear: true }) }, t('folderClear')))));
  }
  const box = $('#folderList');
  box.textContent = '';
  box.append(tb);
}

function pickFolder(folder) {
  const back = () => go('folders');
  startPick(t('pickFolder', folder || t('root')), back, (lat, lon) => {
    const name = prompt(t('folderName'), '');
    back();
    if (name !== null) folderPlace({ folder, lat, lon, name: name.trim() });
  });
}

async function folderPlace(b) {
  try {
    await api('/api/folder', b);
    use('folder_place');
    await loadPayload();
    toast(t('saved'));
    if (S.view === 'folders') openFolders();
  } catch (e) { fail(e); }
}

// ---- trash ---------------------------------------------------------------------------------
async function openTrash() {
  const box = $('#trashList');
  let j;
  try { j = await api('/api/trash'); } catch (e) { box.textContent = e.message; return; }
  const es = j.entries || [];
  $('#trashSum').textContent = t('trashSum', es.length);
  $('#trashEmpty').disabled = !es.length;
  const tb = h('table', { className: 'list' });
  for (const e of es) {
    tb.append(h('tr', null,
      h('td', null, h('b', null, e.rel), h('div', { className: 'muted' }, fmtTime(e.when) + ' · ' + fmtBytes(e.size))),
      h('td', { className: 'acts' }, e.mode === 'windows' ? h('span', { className: 'muted' }, t('inWindows'))
        : h('button', { onclick: () => restore(e.trashRel) }, t('restore')))));
  }
  box.textContent = '';
  box.append(es.length ? tb : t('none'));
}

async function restore(trashRel) {
  try {
    await api('/api/trash/restore', { trashRel });
    use('restore');
    toast(t('restored'));
    S.scanning = true;
    poll();
  } catch (e) { fail(e); }
  openTrash();
}

async function emptyTrash() {
  if (!confirm(t('confirmEmpty'))) return;
  try {
    const r = await api('/api/trash/empty', { confirm: true });
    use('trash_empty');
    toast(t('emptied', r.files, fmtBytes(r.bytes)));
  } catch (e) { fail(e); }
  openTrash();
}

// ---- refused requests ------------------------------------------------------------------------
async function openRefused() {
  const box = $('#refList');
  let j;
  try { j = await api('/api/refused'); } catch (e) { box.textContent = e.message; return; }
  $('#refSum').textContent = t('refSum', j.since, j.total, j.today, j.week, j.addresses);
  const tb = h('table', { className: 'list' });
  for (const a of j.ips || []) {
    tb.append(h('tr', null,
      h('td', null, h('b', null, a.ip + (a.via ? ' (' + a.via + ')' : '')), h('div', { className: 'muted' }, '× ' + a.n + ' · ' + a.first + ' – ' + a.last)),
      h('td', null, (a.why || []).join(', '), h('div', { className: 'muted' }, (a.paths || []).slice(0, 5).join('  ')),
        h('div', { className: 'muted small' }, (a.ua || []).slice(0, 2).join(' | ')))));
  }
  box.textContent = '';
  box.append((j.ips || []).length ? tb : t('none'));
}

async function clearRefused() {
  try {
    await api('/api/refused/clear', {});
    use('refused_clear');
  } catch (e) { fail(e); }
  openRefused();
}

// ---- start ----------------------------------------------------------------------------------
function bind() {
  document.documentElement.lang = LANG;
  for (const e of document.querySelectorAll('[data-t]')) e.textContent = t(e.dataset.t);
  for (const e of document.querySelectorAll('[data-tp]')) e.placeholder = t(e.dataset.tp);
  $('#favOnly').onchange = e => { S.favOnly = e.target.checked; renderGallery(); };
  $('#subsetX').onclick = () => { S.subset = null; renderGallery(); };
  $('#rescan').onclick = () => scan(false);
  $('#selBtn').onclick = () => selMode(!S.sel);
  $('#selDel').onclick = async () => { if (await del([...SEL], t('confirmDelN', SEL.size))) selMode(false); };
  $('#reindex').onclick = () => scan(true);
  $('#grid').addEventListener('click', gridClick);
  $('#sgrid').addEventListener('click', gridClick);
  $('#vClose').onclick = closeViewer;
  $('#vPrev').onclick = () => step(-1);
  $('#vNext').onclick = () => step(1);
  $('#vInfoBtn').onclick = () => $('#viewer').classList.toggle('noinfo');
  $('#vFav').onclick = toggleFav;
  $('#vNoteSave').onclick = saveNote;
  $('#vDel').onclick = deleteItem;
  $('#vMore').onclick = () => moreInfo(false);
  $('#vFetch').onclick = () => moreInfo(true);
  $('#vSetPos').onclick = pickPosition;
  $('#vClearPos').onclick = () => setLocation({ ids: [V.ids[V.i]], clear: true });
  $('#vGoogle').onclick = positionFromGoogle;
  // swipe on the picture steps to the previous / next file
  $('#vMedia').addEventListener('pointerdown', e => { V.sx = e.clientX; });
  $('#vMedia').addEventListener('pointerup', e => {
    const dx = e.clientX - V.sx;
    if (e.target.tagName === 'IMG' && Math.abs(dx) > 60) step(dx < 0 ? 1 : -1);
  });
  document.addEventListener('keydown', e => {
    if ($('#viewer').hidden || /INPUT|TEXTAREA|SELECT/.test(e.target.tagName)) return;
    if (e.key === 'Escape') closeViewer();
    else if (e.key === 'ArrowLeft') step(-1);
    else if (e.key === 'ArrowRight') step(1);
  });
  $('#homeForm').onsubmit = e => { e.preventDefault(); saveHome(homeForm()).then(openTrips); };
  $('#hPick').onclick = () => {
    const back = () => go('trips');
    startPick(t('pickHome'), back, async (lat, lon) => {
      await saveHome(Object.assign(homeForm(), { mode: 'manual', lat, lon }));
      back();
    });
  };
  $('#searchForm').onsubmit = doSearch;
  $('#gUpload').onclick = () => { S.gReplace = ''; $('#gFile').click(); };
  $('#gFile').onchange = e => {
    const f = e.target.files[0];
    e.target.value = '';
    if (f) googleUpload(f, S.gReplace);
  };
  $('#gShow').onclick = () => { M.trackOn = $('#trackOn').checked = true; go('map'); };
  $('#trashEmpty').onclick = emptyTrash;
  $('#refClear').onclick = clearRefused;
  mapEvents();
  window.addEventListener('hashchange', () => show(location.hash.slice(1)));
  window.addEventListener('resize', () => { if (S.view === 'map') mapRender(); });
  document.addEventListener('visibilitychange', () => { if (document.visibilityState === 'hidden') sendUsage(); });
  setInterval(sendUsage, 5 * 60 * 1000);
}

async function start() {
  bind();
  try { await loadPayload(); } catch (e) { fail(e); }
  show(location.hash.slice(1));
  poll();
}

start();
