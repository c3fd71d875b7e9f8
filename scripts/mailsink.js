// A local SMTP sink for the run and the tests: accepts any sender and login over STARTTLS on
// 127.0.0.1:2525 and writes each message it receives to /var/lib/econtracts365/mail/<time>-<n>.eml (one folder per
// machine, whichever checkout started the sink), so that a sent mail can be read back.
const fs = require('fs');
const path = require('path');
const { SMTPServer } = require('smtp-server');
const dir = '/var/lib/econtracts365/mail';
fs.mkdirSync(dir, { recursive: true });
let n = 0;
const server = new SMTPServer({
  key: fs.readFileSync('/var/lib/econtracts365/cert/key.pem'),
  cert: fs.readFileSync('/var/lib/econtracts365/cert/cert.pem'),
  // Mono's SmtpClient negotiates TLS 1.0 for STARTTLS: allow it.
  minVersion: 'TLSv1',
  ciphers: 'DEFAULT:@SECLEVEL=0',
  authOptional: true,
  onAuth(auth, session, callback) { callback(null, { user: auth.username }); },
  onData(stream, session, callback) {
    const chunks = [];
    stream.on('data', c => chunks.push(c));
    stream.on('end', () => {
      fs.writeFileSync(path.join(dir, `${Date.now()}-${++n}.eml`), Buffer.concat(chunks));
      callback();
    });
  }
});
server.on('error', err => console.error(err.message));
server.listen(2525, '127.0.0.1');
