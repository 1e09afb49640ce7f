#!/usr/bin/env python3
"""Stand-in for the Bilibili site: a small HTTP proxy on 127.0.0.1 that answers the site's
addresses from catalogue.json beside it. https arrives as CONNECT and is answered over TLS
with the certificate that the start script made. The sign-in is a plain stand-in: any
non-empty captcha code passes.

usage: server.py PORT CERT KEY
"""
import base64, hashlib, html, json, os, secrets, ssl, struct, sys, time, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, parse_qsl, unquote, urlsplit
from cryptography.hazmat.primitives import serialization
from cryptography.hazmat.primitives.asymmetric import padding, rsa

HERE = os.path.dirname(os.path.abspath(__file__))
CATALOGUE = json.load(open(os.path.join(HERE, 'catalogue.json'), encoding='utf-8'))
VIDEOS, ACCOUNT = CATALOGUE['videos'], CATALOGUE['account']
KEY = rsa.generate_private_key(public_exponent=65537, key_size=1024)
PUBLIC_PEM = KEY.public_key().public_bytes(serialization.Encoding.PEM, serialization.PublicFormat.SubjectPublicKeyInfo).decode()
HASHES = {}    # session cookie -> the last hash handed out
SESSIONS = {}  # SESSDATA -> account


def md5(text):
    return hashlib.md5(text.encode('utf-8')).hexdigest()


def png(width, height, rgb):
    def chunk(kind, data):
        return struct.pack('>I', len(data)) + kind + data + struct.pack('>I', zlib.crc32(kind + data))
    rows = b''.join(b'\0' + bytes(rgb) * width for _ in range(height))
    return (b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', width, height, 8, 2, 0, 0, 0))
            + chunk(b'IDAT', zlib.compress(rows)) + chunk(b'IEND', b''))


PLAYER = '<iframe src="//player.bilibili.com/player.html?cid=%d" scrolling="no"></iframe>\n'


def by_cid(cid):
    return next((v for v in VIDEOS.values() if str(v.get('cid')) == cid), None)


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, fmt, *args):
        sys.stderr.write('%s %s\n' % (self.requestline, args[1] if len(args) > 1 else ''))

    def do_CONNECT(self):
        self.send_response(200, 'Connection Established')
        self.end_headers()
        self.close_connection = True
        conn = self.server.tls.wrap_socket(self.connection, server_side=True)
        Handler(conn, self.client_address, self.server)

    def do_HEAD(self):
        self.route('HEAD')

    def do_GET(self):
        self.route('GET')

    def do_POST(self):
        length = int(self.headers.get('Content-Length') or 0)
        self.route('POST', self.rfile.read(length).decode('utf-8'))

    def reply(self, body, status=200, kind='application/json; charset=utf-8', cookies=(), head=False):
        if not isinstance(body, bytes):
            body = (body if isinstance(body, str) else json.dumps(body, separators=(',', ':'))).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        for cookie in cookies:
            self.send_header('Set-Cookie', cookie + '; Domain=.bilibili.com; Path=/')
        self.end_headers()
        if not head:
            self.wfile.write(body)

    def route(self, method, form=''):
        url = urlsplit(self.path)
        host = (url.hostname or self.headers.get('Host', '').split(':')[0]).lower()
        query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        cookies = dict(c.strip().split('=', 1) for c in self.headers.get('Cookie', '').split(';') if '=' in c)
        handler = ROUTES.get((host, url.path))
        if handler is None:
            return self.reply({'code': -404, 'message': '啥都木有'}, 404, head=method == 'HEAD')
        handler(self, method, query, url.query, parse_qs(form), cookies)


def app_playurl(h, method, q, raw, form, cookies):
    signed, _, sign = raw.rpartition('&sign=')
    video = VIDEOS.get(q.get('aid', ''))
    if sign != md5(unquote(signed) + CATALOGUE['appSecret']):
        return h.reply({'code': -3, 'message': 'API sign invalid'})
    if video is None:
        return h.reply({'result': 'the requested video is not found'})
    if video.get('app') == 'banned':
        return h.reply({'status': 'user_banned'})
    if video.get('app') == 'refused':
        return h.reply({'code': -403, 'message': 'Not Login'})
    h.reply({'title': video['title'], 'description': video['description'], 'author': video['up'],
             'mid': video['mid'], 'face': 'https://i0.hdslb.com/face/%d.jpg' % video['mid'],
             'created_at': video['date'], 'typename': video['typename'],
             'player': 'https://static.hdslb.com/play.swf?bilibili-player?cid=%d&aid=%s' % (video['cid'], q['aid'])})


def web_playurl(h, method, q, raw, form, cookies):
    video = VIDEOS.get(q.get('cid', ''))
    if 'moved' in (video or {}):
        return h.reply('<p>av%d不存在于此</p>' % video['moved'], kind='text/html; charset=utf-8')
    if not {'cid', 'parts'} & set(video or {}):
        return h.reply('<p>啥都木有</p>', 404, 'text/html; charset=utf-8')
    e = html.escape
    # A video of several parts lists them as options; each part's own page gives its cid.
    player = ''.join('<option data-cid="%d" value="/video/av%s/?p=%d">%s</option>\n' % (
        part['cid'], q['cid'], i + 1, e(part['part'])) for i, part in enumerate(video['parts'])) \
        if 'parts' in video else PLAYER % video['cid']
    h.reply('<h1 title="%s">%s</h1>\n<meta name="description" content="视频播放页面-%s" />\n'
            '<span class="desc-info-text" title="%s" >\n<span><a href="//space.bilibili.com/%d">%s</a></span>\n'
            '<span id="pubdate" datetime="%s"></span>\n%s' % (
                e(video['title']), e(video['title']), e(video['description']), e(video['up']),
                video['mid'], e(video['up']), video['date'], player), kind='text/html; charset=utf-8')


def part_page(h, method, q, raw, form, cookies):
    parts = VIDEOS[urlsplit(h.path).path.split('/')[2][2:]]['parts']
    h.reply(PLAYER % parts[int(q.get('p') or 1) - 1]['cid'], kind='text/html; charset=utf-8')


def space_info(h, method, q, raw, form, cookies):
    mid = form.get('mid', ['0'])[0]
    h.reply({'code': 0, 'data': {'mid': int(mid), 'face': 'https://i0.hdslb.com/face/%s.jpg' % mid}})


def getkey(h, method, q, raw, form, cookies):
    sid = cookies.get('sid') or secrets.token_hex(8)
    HASHES[sid] = secrets.token_hex(8)
    h.reply({'hash': HASHES[sid], 'key': PUBLIC_PEM}, cookies=[] if 'sid' in cookies else ['sid=' + sid])


def captcha(h, method, q, raw, form, cookies):
    h.reply(png(60, 24, os.urandom(3)), kind='image/png')


def dologin(h, method, q, raw, form, cookies):
    field = lambda name: (form.get(name) or [''])[0]
    try:
        plain = KEY.decrypt(base64.b64decode(field('key')), padding.PKCS1v15()).decode('utf-8')
    except ValueError:
        plain = None
    expected = HASHES.get(cookies.get('sid'), '-') + ACCOUNT['password']
    if field('captcha') == '':
        return h.reply({'status': False, 'data': {'code': -105}})
    if field('user') != ACCOUNT['user'] or plain != expected:
        return h.reply({'status': False, 'data': {'code': -629}})
    token = secrets.token_hex(16)
    SESSIONS[token] = ACCOUNT
    h.reply({'code': 0, 'status': True, 'ts': int(time.time()), 'data': {'redirectUrl': 'https://www.bilibili.com/'}},
            cookies=['DedeUserID=%d' % ACCOUNT['mid'], 'SESSDATA=' + token])


def nav(h, method, q, raw, form, cookies):
    account = SESSIONS.get(cookies.get('SESSDATA'))
    if account is None:
        return h.reply({'code': -101, 'message': '账号未登录', 'data': {'isLogin': False}})
    h.reply({'code': 0, 'message': '0', 'data': {
        'isLogin': True, 'mid': account['mid'], 'uname': account['uname'], 'money': account['money'],
        'coin': account['coin'], 'face': 'https://i0.hdslb.com/face/%d.jpg' % account['mid'],
        'level_info': {'current_level': 3}, 'pendant': {'pid': 0}, 'vipType': 0, 'vipStatus': 0,
        'official_verify': {'type': -1, 'desc': ''}}})


def player_playurl(h, method, q, raw, form, cookies):
    params = sorted((k, v) for k, v in parse_qsl(raw, keep_blank_values=True) if k != 'sign')
    video = by_cid(q.get('cid', ''))
    if q.get('sign') != md5('&'.join('%s=%s' % p for p in params) + CATALOGUE['sk']):
        return h.reply({'code': -3, 'message': 'API sign invalid', 'data': ''})
    if video is None:
        return h.reply({'code': -404, 'message': '啥都木有', 'data': ''})
    h.reply({'code': 0, 'message': '0', 'data': 'https://upos.bilibili.com/audio/%d.m4a' % video['cid']})


def audio(h, method, q, raw, form, cookies):
    video = by_cid(h.path.rsplit('/', 1)[-1].split('.')[0])
    h.reply(bytes(video['audio']), kind='audio/mp4', head=method == 'HEAD')


ROUTES = {
    ('api.bilibili.com', '/playurl'): app_playurl,
    ('interface.bilibili.com', '/playurl'): web_playurl,
    ('api.bilibili.com', '/x/space/acc/info'): space_info,
    ('passport.bilibili.com', '/login'): getkey,
    ('passport.bilibili.com', '/captcha'): captcha,
    ('passport.bilibili.com', '/login/dologin'): dologin,
    ('api.bilibili.com', '/x/web-interface/nav'): nav,
    ('api.bilibili.com', '/x/player/playurl'): player_playurl,
}
ROUTES.update({('upos.bilibili.com', '/audio/%d.m4a' % v['cid']): audio for v in VIDEOS.values() if 'cid' in v})
ROUTES.update({('www.bilibili.com', '/video/av%s/' % av): part_page for av, v in VIDEOS.items() if 'parts' in v})

if __name__ == '__main__':
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    server.daemon_threads = True
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(sys.argv[2], sys.argv[3])
    server.serve_forever()
