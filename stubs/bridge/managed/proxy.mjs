// Stand-in for the managed bridge. The real one shares Codex's app server with the local agent;
// this one runs the tool that WCR_LAUNCH_CONFIG names with the same arguments and stdio, and holds
// GET /bridge open on the local agent while the tool runs, so that the agent sees Codex connected.
import { spawn } from 'node:child_process';
import fs from 'node:fs';
import http from 'node:http';
import os from 'node:os';
import path from 'node:path';

const config = JSON.parse(fs.readFileSync(process.env.WCR_LAUNCH_CONFIG, 'utf8'));
const tool = spawn(config.path, process.argv.slice(2), { stdio: 'inherit' });
let bridge = null;
try {
  const folder = path.join(process.env.LOCALAPPDATA || process.env.XDG_DATA_HOME || path.join(os.homedir(), '.local', 'share'), 'WeCodexRemote');
  const { localToken } = JSON.parse(fs.readFileSync(path.join(folder, 'agent.json'), 'utf8'));
  bridge = http.get({ host: '127.0.0.1', port: 3211, path: '/bridge', headers: { Authorization: `Bearer ${localToken}` } });
  // Without an agent the tool runs all the same.
  bridge.on('error', () => {});
} catch {}
tool.on('error', () => process.exit(1));
tool.on('exit', (code) => {
  bridge?.destroy();
  process.exit(code ?? 1);
});
