// Stand-in for the WeCodex Remote local agent. The real agent signs in to the TokenFour account
// service, keeps the relay to phones open and bridges to the Codex app; this one keeps the account,
// the phones and the open bridges in memory, so that the client's jobs can run on this machine.
import crypto from 'node:crypto';
import fs from 'node:fs';
import http from 'node:http';
import os from 'node:os';
import path from 'node:path';

const folder = path.join(process.env.LOCALAPPDATA || process.env.XDG_DATA_HOME || path.join(os.homedir(), '.local', 'share'), 'WeCodexRemote');
const localToken = crypto.randomBytes(24).toString('hex');
let account = null;
let grants = [];
let bridges = 0;

function send(res, code, body) {
  res.writeHead(code, { 'Content-Type': 'application/json; charset=utf-8' });
  res.end(JSON.stringify(body));
}

function status() {
  const codex = bridges > 0;
  return {
    loggedIn: account !== null, username: account?.username ?? '', name: account?.name ?? '',
    relayConnected: account !== null, codexConnected: codex,
    ...(codex ? { compatibility: { mode: 'managed-app-server' } } : { bridgeError: 'COMPATIBILITY_SETUP_REQUIRED' }),
    clientRevision: 3, grants,
  };
}

const routes = {
  'POST /login'(body) {
    if (!body.name) return [400, { message: '请填写这台电脑的名称。' }];
    account = { username: body.username, name: body.name };
    return [200, status()];
  },
  'POST /logout'() {
    account = null;
    grants = [];
    return [200, status()];
  },
  'POST /grant'(body) {
    const grant = grants.find((g) => g.id === body.deviceId);
    if (!grant) return [404, { message: '未找到这部手机，请让手机重新请求连接。' }];
    grant.status = body.status;
    return [200, status()];
  },
  'POST /request'(body) {
    if (!account) return [409, { message: '电脑尚未登录，暂时不能连接。' }];
    grants = grants.filter((g) => g.id !== body.deviceId).concat({ id: body.deviceId, name: body.name, status: 'pending' });
    return [200, status()];
  },
};

const server = http.createServer((req, res) => {
  if (req.method === 'GET' && req.url === '/health') return res.end('wecodex-remote-agent');
  if (req.headers.authorization !== `Bearer ${localToken}`) return send(res, 401, { message: '本地助手拒绝了未授权的请求。' });
  const route = `${req.method} ${req.url}`;
  if (route === 'GET /status') return send(res, 200, status());
  if (route === 'GET /bridge') {
    // Held open while Codex runs through the managed bridge.
    bridges++;
    res.writeHead(200, { 'Content-Type': 'text/plain' });
    res.flushHeaders();
    return res.on('close', () => bridges--);
  }
  let text = '';
  req.setEncoding('utf8');
  req.on('data', (chunk) => (text += chunk));
  req.on('end', () => {
    if (route === 'POST /shutdown') {
      res.on('finish', () => process.exit(0));
      return send(res, 200, {});
    }
    if (!routes[route]) return send(res, 404, { message: '本地助手不支持这个请求。' });
    let body;
    try { body = JSON.parse(text || '{}'); } catch { return send(res, 400, { message: '请求格式不正确。' }); }
    send(res, ...routes[route](body));
  });
});

server.listen(3211, '127.0.0.1', () => {
  fs.mkdirSync(folder, { recursive: true });
  fs.writeFileSync(path.join(folder, 'agent.json'), JSON.stringify({ localToken }));
});
