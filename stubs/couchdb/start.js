// Platzhalter fuer CouchDB auf http://127.0.0.1:5984 (auf der Box: couchdb 3.x). Hier laeuft das npm-Paket
// pouchdb-server (CouchDB-kompatibel) als Kindprozess auf 127.0.0.1:5986; dieses Skript horcht auf 5984,
// reicht alles an ihn durch und ergaenzt nur, was PrisaVan aufruft und pouchdb-server fehlt:
//  - GET /_up (Bereitschaft, auch die Gegenstellen-Probe der Replikationen);
//  - /_node/_local/... (pouchdb-server kennt nur /_node/node1@127.0.0.1/...), darunter
//    POST /_node/_local/_restart: startet pouchdb-server wirklich neu (Konfiguration wird neu gelesen);
//  - JWT-Anmeldung (Authorization: Bearer, HS256) mit dem Schluessel aus [jwt_keys] hmac:_default,
//    Rollen aus "_couchdb.roles", gegen die _security der Datenbank geprueft;
//  - PUT/DELETE /{db} nur fuer Server-Admins (pouchdb-server stuerzt bei PUT ohne Admin ab);
//  - den Replikator von CouchDB 3: Dokumente in _replicator mit Endpunkten als URL oder {url, headers}
//    laufen hier als echte PouchDB-Replikationen; GET /_scheduler/docs meldet ihren Zustand
//    (running, completed, crashing mit error_count und info.error, failed).
//    Der eigene Replikator von pouchdb-server wird dazu auf eine andere Datenbank gelegt.
// Daten: COUCHDB_DATEN (Vorgabe /tmp/prisavan-couchdb); Admin ab Werk admin/admin wie auf einer neuen Box.
'use strict';

const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const { spawn } = require('child_process');
const PouchDB = require('pouchdb-core')
  .plugin(require('pouchdb-adapter-http'))
  .plugin(require('pouchdb-replication'));

const HOST = '127.0.0.1';
const PORT = 5984;
const INNEN = 5986;
const DATEN = process.env.COUCHDB_DATEN || '/tmp/prisavan-couchdb';
const INTERN_NAME = 'platzhalter_intern';
const INTERN_PASS = crypto.randomBytes(18).toString('hex');
const INTERN_AUTH = 'Basic ' + Buffer.from(INTERN_NAME + ':' + INTERN_PASS).toString('base64');

// ---------------------------------------------------------------- pouchdb-server als Kindprozess

fs.mkdirSync(DATEN, { recursive: true });
const konfigPfad = path.join(DATEN, 'config.json');
let konfig = {};
try { konfig = JSON.parse(fs.readFileSync(konfigPfad, 'utf8')); } catch (e) { /* neu */ }
konfig.admins = konfig.admins || {};
if (!konfig.admins.admin) konfig.admins.admin = 'admin';
konfig.admins[INTERN_NAME] = INTERN_PASS;
konfig.replicator = Object.assign({}, konfig.replicator, { db: '_pouchdb_replicator' });
konfig.log = Object.assign({}, konfig.log, { file: path.join(DATEN, 'log.txt') });
fs.writeFileSync(konfigPfad, JSON.stringify(konfig, null, 2));

let kind = null;
let bereit = false;

function starteKind() {
  bereit = false;
  const bin = require.resolve('pouchdb-server/bin/pouchdb-server');
  kind = spawn(process.execPath, [bin, '-p', String(INNEN), '-o', HOST, '-d', DATEN, '-c', konfigPfad, '-n'],
    { cwd: DATEN, stdio: ['ignore', 'ignore', 'inherit'] });
  const dieses = kind;
  dieses.on('exit', () => { if (kind === dieses) { bereit = false; kind = null; setTimeout(starteKind, 500); } });
  warteAufKind();
}

function warteAufKind() {
  innen('GET', '/', null, {}).then(r => {
    if (r.status === 200) { bereit = true; replikatorStarten(); } else setTimeout(warteAufKind, 200);
  }, () => setTimeout(warteAufKind, 200));
}

function neustarten() {
  const alt = kind;
  kind = null;
  bereit = false;
  replikatorAnhalten();
  if (alt) { alt.once('exit', starteKind); alt.kill(); } else starteKind();
}

// Eine Anfrage an pouchdb-server; liefert Status und geparsten Rumpf.
function innen(method, pfad, body, headers) {
  return new Promise((resolve, reject) => {
    const daten = body === null || body === undefined ? null : Buffer.from(typeof body === 'string' ? body : JSON.stringify(body));
    const h = Object.assign({ Accept: 'application/json' }, headers);
    if (daten) { h['Content-Type'] = 'application/json'; h['Content-Length'] = daten.length; }
    const req = http.request({ host: HOST, port: INNEN, method, path: pfad, headers: h }, res => {
      const teile = [];
      res.on('data', t => teile.push(t));
      res.on('end', () => {
        const text = Buffer.concat(teile).toString('utf8');
        let json = null;
        try { json = JSON.parse(text); } catch (e) { /* kein JSON */ }
        resolve({ status: res.statusCode, json });
      });
    });
    req.on('error', reject);
    if (daten) req.write(daten);
    req.end();
  });
}

function konfigWert(abschnitt, schluessel) {
  return innen('GET', `/_config/${abschnitt}/${encodeURIComponent(schluessel)}`, null, { Authorization: INTERN_AUTH })
    .then(r => (r.status === 200 ? r.json : null));
}

// ---------------------------------------------------------------- Anmeldung

function b64url(buf) { return Buffer.from(buf).toString('base64url'); }

// Prueft ein JWT (HS256) wie CouchDBs jwt_authentication_handler; liefert {name, roles} oder einen Fehlertext.
async function pruefeJwt(token) {
  const teile = token.split('.');
  if (teile.length !== 3) return 'Token ist kein JWT';
  let kopf, inhalt;
  try {
    kopf = JSON.parse(Buffer.from(teile[0], 'base64url').toString('utf8'));
    inhalt = JSON.parse(Buffer.from(teile[1], 'base64url').toString('utf8'));
  } catch (e) { return 'Token nicht lesbar'; }
  if (kopf.alg !== 'HS256') return 'Algorithmus nicht erlaubt';
  const schluessel = await konfigWert('jwt_keys', 'hmac:_default');
  if (!schluessel) return 'kein Schluessel in [jwt_keys]';
  const soll = b64url(crypto.createHmac('sha256', Buffer.from(schluessel, 'base64')).update(teile[0] + '.' + teile[1]).digest());
  const ist = teile[2];
  if (soll.length !== ist.length || !crypto.timingSafeEqual(Buffer.from(soll), Buffer.from(ist))) return 'Signatur ungueltig';
  const jetzt = Math.floor(Date.now() / 1000);
  if (typeof inhalt.exp === 'number' && inhalt.exp <= jetzt) return 'Token abgelaufen';
  if (typeof inhalt.nbf === 'number' && inhalt.nbf > jetzt) return 'Token noch nicht gueltig';
  if (typeof inhalt.sub !== 'string' || !inhalt.sub) return 'sub fehlt';
  const rollen = Array.isArray(inhalt['_couchdb.roles']) ? inhalt['_couchdb.roles'] : [];
  return { name: inhalt.sub, roles: rollen };
}

// Darf der JWT-Benutzer an diesen Pfad? _admin ueberall, sonst nur an Datenbanken, deren _security ihn nennt.
async function darf(benutzer, pfad) {
  if (benutzer.roles.includes('_admin')) return true;
  const db = decodeURIComponent(pfad.split('?')[0].split('/')[1] || '');
  if (!db || db.startsWith('_')) return pfad === '/' || pfad.startsWith('/_up') || pfad.startsWith('/_session');
  const r = await innen('GET', `/${encodeURIComponent(db)}/_security`, null, { Authorization: INTERN_AUTH });
  if (r.status === 404) return true;
  const sec = r.json || {};
  const namen = [].concat((sec.members || {}).names || [], (sec.admins || {}).names || []);
  const rollen = [].concat((sec.members || {}).roles || [], (sec.admins || {}).roles || []);
  return namen.includes(benutzer.name) || benutzer.roles.some(x => rollen.includes(x));
}

// Ist die Anfrage als Server-Admin angemeldet (Basic gegen [admins] oder JWT mit _admin)?
async function istAdmin(req) {
  const a = req.headers.authorization || '';
  if (a.startsWith('Bearer ')) {
    const b = await pruefeJwt(a.slice(7).trim());
    return typeof b === 'object' && b.roles.includes('_admin');
  }
  if (!a) return false;
  const r = await innen('GET', '/_config/admins', null, { Authorization: a });
  return r.status === 200;
}

// ---------------------------------------------------------------- Replikator (CouchDB-3-Scheduler)

const replikationen = new Map(); // doc_id -> Zustand
let aenderungen = null;

function endpunkt(e) {
  if (typeof e === 'string') return { url: e, headers: {} };
  if (e && typeof e === 'object' && typeof e.url === 'string') return { url: e.url, headers: e.headers || {} };
  return null;
}

function datenbank(ep, anlegen) {
  // Die Kopfzeilen des Dokuments gehen mit jeder Anfrage an den Endpunkt.
  return new PouchDB(ep.url, {
    skip_setup: !anlegen,
    fetch: (url, opts) => {
      for (const [k, v] of Object.entries(ep.headers)) opts.headers.set(k, v);
      return PouchDB.fetch(url, opts);
    },
  });
}

// Entfernt Zugangsdaten aus der gemeldeten Adresse, wie CouchDB.
function ohneZugang(ep) {
  try { const u = new URL(ep.url); u.username = ''; u.password = ''; return u.toString(); } catch (e) { return String(ep && ep.url); }
}

function fehlertext(err) {
  const teile = [];
  if (err && err.name && err.name !== 'Error') teile.push(err.name);
  if (err && err.status) teile.push(String(err.status));
  teile.push(err && (err.message || err.reason) ? (err.message || err.reason) : String(err));
  return teile.join(': ');
}

function stoppe(id) {
  const z = replikationen.get(id);
  if (!z) return;
  z.gestoppt = true;
  clearTimeout(z.wiederTimer);
  if (z.lauf) z.lauf.cancel();
  replikationen.delete(id);
}

function starte(doc) {
  stoppe(doc._id);
  const jetzt = new Date().toISOString();
  const z = { doc, state: 'initializing', error_count: 0, info: null, start_time: jetzt, last_updated: jetzt, gestoppt: false };
  replikationen.set(doc._id, z);
  const quelle = endpunkt(doc.source);
  const ziel = endpunkt(doc.target);
  z.source = quelle ? ohneZugang(quelle) : null;
  z.target = ziel ? ohneZugang(ziel) : null;
  if (!quelle || !ziel) {
    z.state = 'failed';
    z.info = { error: 'Replication document is missing source or target' };
    return;
  }
  const lauf = () => {
    if (z.gestoppt) return;
    z.state = 'running';
    z.last_updated = new Date().toISOString();
    const r = PouchDB.replicate(datenbank(quelle, false), datenbank(ziel, !!doc.create_target),
      { live: !!doc.continuous, retry: false });
    z.lauf = r;
    r.on('change', info => { z.info = { docs_read: info.docs_read, docs_written: info.docs_written, doc_write_failures: info.doc_write_failures }; });
    r.on('paused', err => { if (!err) { z.state = 'running'; z.error_count = 0; z.info = null; } });
    r.on('complete', info => {
      if (z.gestoppt || z.state === 'crashing') return;
      if (!doc.continuous) { z.state = 'completed'; z.info = { docs_read: info.docs_read, docs_written: info.docs_written }; }
      z.last_updated = new Date().toISOString();
    });
    r.on('error', err => {
      if (z.gestoppt) return;
      // Wie der Scheduler: der Job stuerzt ab, wird gezaehlt und nach wachsender Pause neu versucht.
      z.state = 'crashing';
      z.error_count += 1;
      z.info = { error: fehlertext(err) };
      z.last_updated = new Date().toISOString();
      z.wiederTimer = setTimeout(lauf, Math.min(5000 * 2 ** (z.error_count - 1), 300000));
    });
  };
  lauf();
}

function replikatorStarten() {
  const db = new PouchDB(`http://${HOST}:${INNEN}/_replicator`, { fetch: (url, opts) => { opts.headers.set('Authorization', INTERN_AUTH); return PouchDB.fetch(url, opts); } });
  aenderungen = db.changes({ live: true, since: 0, include_docs: true });
  aenderungen.on('change', c => {
    if (c.id.startsWith('_design/')) return;
    if (c.deleted) stoppe(c.id); else starte(c.doc);
  });
  aenderungen.on('error', () => { aenderungen = null; if (bereit) setTimeout(replikatorStarten, 1000); });
}

function replikatorAnhalten() {
  if (aenderungen) { const a = aenderungen; aenderungen = null; a.cancel(); }
  for (const id of [...replikationen.keys()]) stoppe(id);
}

function schedulerDocs() {
  const docs = [...replikationen.entries()].sort(([a], [b]) => (a < b ? -1 : 1)).map(([id, z]) => ({
    database: '_replicator', doc_id: id, id: null, node: 'nonode@nohost',
    source: z.source, target: z.target, state: z.state, info: z.info, error_count: z.error_count,
    last_updated: z.last_updated, start_time: z.start_time, source_proxy: null, target_proxy: null,
  }));
  return { total_rows: docs.length, offset: 0, docs };
}

// ---------------------------------------------------------------- HTTP auf 5984

function json(res, status, wert) {
  const text = JSON.stringify(wert);
  res.writeHead(status, { 'Content-Type': 'application/json', 'Content-Length': Buffer.byteLength(text), Server: 'CouchDB (Platzhalter pouchdb-server)' });
  res.end(text);
}

function durchreichen(req, res, pfad, headers) {
  const weiter = http.request({ host: HOST, port: INNEN, method: req.method, path: pfad, headers }, antwort => {
    res.writeHead(antwort.statusCode, antwort.headers);
    antwort.pipe(res);
  });
  weiter.on('error', () => { if (!res.headersSent) json(res, 503, { error: 'unavailable', reason: 'pouchdb-server antwortet nicht' }); else res.destroy(); });
  req.pipe(weiter);
}

async function bearbeite(req, res) {
  let pfad = req.url;
  if (pfad === '/_up' || pfad.startsWith('/_up?')) {
    return bereit ? json(res, 200, { status: 'ok', seeds: {} }) : json(res, 404, { status: 'maintenance_mode' });
  }
  if (!bereit) return json(res, 503, { error: 'unavailable', reason: 'CouchDB startet' });

  pfad = pfad.replace(/^\/_node\/_local(?=\/|$)/, '/_node/node1@127.0.0.1');
  const ohneKnoten = pfad.replace(/^\/_node\/node1@127\.0\.0\.1(?=\/|$)/, '') || '/';

  if (ohneKnoten === '/_restart' || ohneKnoten.startsWith('/_scheduler/')) {
    if (!(await istAdmin(req))) return json(res, 401, { error: 'unauthorized', reason: 'You are not a server admin.' });
    if (ohneKnoten === '/_restart') {
      if (req.method !== 'POST') return json(res, 405, { error: 'method_not_allowed', reason: 'Only POST allowed' });
      json(res, 200, { ok: true });
      return neustarten();
    }
    if (ohneKnoten.split('?')[0] === '/_scheduler/docs') return json(res, 200, schedulerDocs());
    return json(res, 404, { error: 'not_found', reason: 'missing' });
  }

  // Datenbanken legen und loeschen nur Server-Admins an (pouchdb-server stuerzt sonst bei PUT /db ab).
  if ((req.method === 'PUT' || req.method === 'DELETE') && /^\/[^/_?][^/?]*(\?.*)?$/.test(ohneKnoten) && !(await istAdmin(req))) {
    return json(res, 401, { error: 'unauthorized', reason: 'You are not a server admin.' });
  }

  const headers = Object.assign({}, req.headers);
  const a = headers.authorization || '';
  if (a.startsWith('Bearer ')) {
    const benutzer = await pruefeJwt(a.slice(7).trim());
    if (typeof benutzer !== 'object') return json(res, 401, { error: 'unauthorized', reason: benutzer });
    if (!(await darf(benutzer, ohneKnoten))) return json(res, 403, { error: 'forbidden', reason: 'You are not allowed to access this db.' });
    headers.authorization = INTERN_AUTH;
  }
  durchreichen(req, res, pfad, headers);
}

const server = http.createServer((req, res) => {
  bearbeite(req, res).catch(err => { if (!res.headersSent) json(res, 500, { error: 'unknown_error', reason: String(err) }); });
});
server.listen(PORT, HOST, () => console.log(`CouchDB-Platzhalter (pouchdb-server) auf http://${HOST}:${PORT}, Daten in ${DATEN}`));
starteKind();

function beenden() { replikatorAnhalten(); const k = kind; kind = null; if (k) k.kill(); server.close(); process.exit(0); }
process.on('SIGTERM', beenden);
process.on('SIGINT', beenden);
