// Stand-in for the Azure AD sign-in authority (login.windows.net) that ADAL asks for application tokens: HTTPS on
// 127.0.0.1:8443 (the machine's certificate in /var/lib/econtracts365/cert names localhost), POST /<tenant>/oauth2/token with the client
// credentials grant answers a bearer token for the resource to any client that gives an id and a secret.
const fs = require('fs');
const https = require('https');
const querystring = require('querystring');
const crypto = require('crypto');
const b64 = o => Buffer.from(JSON.stringify(o)).toString('base64url');
const server = https.createServer({
  key: fs.readFileSync('/var/lib/econtracts365/cert/key.pem'),
  cert: fs.readFileSync('/var/lib/econtracts365/cert/cert.pem')
}, (req, res) => {
  let body = '';
  req.on('data', c => body += c);
  req.on('end', () => {
    const m = /^\/([^/]+)\/oauth2\/token/.exec(req.url);
    const form = querystring.parse(body);
    const answer = (status, json) => { res.writeHead(status, { 'Content-Type': 'application/json' }); res.end(JSON.stringify(json)); };
    if (req.method !== 'POST' || !m) return answer(404, { error: 'not_found' });
    if (form.grant_type !== 'client_credentials' || !form.client_id || !form.client_secret || !form.resource)
      return answer(400, { error: 'invalid_request', error_description: 'client_credentials with client_id, client_secret and resource expected' });
    const now = Math.floor(Date.now() / 1000);
    const claims = { aud: form.resource, iss: `https://sts.windows.net/${m[1]}/`, tid: m[1], appid: form.client_id, iat: now, nbf: now, exp: now + 3600 };
    const token = `${b64({ typ: 'JWT', alg: 'none' })}.${b64(claims)}.${crypto.randomBytes(16).toString('base64url')}`;
    answer(200, { token_type: 'Bearer', expires_in: '3600', ext_expires_in: '3600', expires_on: String(now + 3600),
      not_before: String(now), resource: form.resource, access_token: token });
  });
});
server.on('error', err => console.error(err.message));
server.listen(8443, '127.0.0.1');
