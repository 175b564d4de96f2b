#!/usr/bin/env python3
"""Stand-in for Hometax (https://www.hometax.go.kr and https://hometax.go.kr), the tax office site the bot drives.

Serves, over HTTPS on 127.0.0.1 with a self-signed certificate for both hosts (made with openssl at start):
  /                               start page
  /websquare/websquare.html       양도소득세 신고내역 list: 세목 select, two 신고일자 inputs, 조회, rows,
                                  총 N건, 다음 (rows swapped asynchronously; no 다음 on the last page),
                                  in-page 납부서 목록 modal
  /websquare/popup.html           신고서 window (UTERNAAZ34): two forms and the reportFrame iframe
  /clipreport/viewer.html         ClipReport viewer: 인쇄 -> 인쇄 -> 저장, or 저장 -> 저장; each 저장 downloads
  /clipreport/pdf                 a small PDF naming the row's customer, receipt number and document
Customers come from customers.json beside this file (or --data FILE), filtered by the typed 신고일자 range.
Session expiry on demand (the list page polls the state and then shows the expiry text):
  /__standin/expire?now | ?afterRows=N (after N rows, a row ending when its 납부서 목록 is closed) | ?off
  /__standin/state                {"expired", "rowsDone", "query" (last list query), "shown" (receipt numbers shown)}
Usage: python3 server.py --port N [--data FILE]
"""
import argparse, html, json, math, os, shutil, ssl, subprocess, tempfile, threading, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ap = argparse.ArgumentParser()
ap.add_argument('--port', type=int, required=True)
ap.add_argument('--data', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'customers.json'))
args = ap.parse_args()
with open(args.data, encoding='utf-8') as f:
    CUSTOMERS = json.load(f)
BY_RCAT = {c['rcatNo']: c for c in CUSTOMERS}
PAGE_SIZE = 3
STATE = {'now': False, 'afterRows': None, 'rowsDone': 0, 'query': None, 'shown': []}
LOCK = threading.Lock()
SINGO_FORMS = ['양도소득과세표준 신고 및 납부계산서', '주식등 양도소득금액 계산명세서']
GIF = b'GIF89a\x01\x00\x01\x00\x80\x00\x00\x00\x00\x00\xff\xff\xff!\xf9\x04\x01\x00\x00\x00\x00,\x00\x00\x00\x00\x01\x00\x01\x00\x00\x02\x02D\x01\x00;'

START = '''<!doctype html><html><head><meta charset="utf-8"><title>국세청 홈택스</title></head><body>
<div id="mf_header"><span id="mf_header_span_userName">김세무(세무사)</span></div>
<h1>국세청 홈택스</h1>
<a href="https://hometax.go.kr/websquare/websquare.html?w2xPath=/ui/pp/index_pp.xml&amp;tmIdx=41&amp;tm2lIdx=4101000000&amp;tm3lIdx=4101030000">신고내역 조회</a>
</body></html>'''

LIST = '''<!doctype html><html><head><meta charset="utf-8"><title>신고내역 조회 | 국세청 홈택스</title><style>
body{font:13px sans-serif;margin:8px} table{border-collapse:collapse} td,th{border:1px solid #aaa;padding:2px 4px}
#napModal{position:fixed;left:40px;top:40px;background:#fff;border:2px solid #246;padding:12px;z-index:9}
</style></head><body>
<h3>신고내역 조회</h3>
<div>세목 <select id="txitm"><option>종합소득세</option><option>양도소득세</option><option>부가가치세</option></select>
신고일자 <input class="w2InputCalendar_divInput" id="fromDt_input" size="10"> ~ <input class="w2InputCalendar_divInput" id="toDt_input" size="10">
<input type="button" id="btnSearch" value="조회"></div>
<p><span class="grid_total">총 <em id="total">0</em>건</span></p>
<table><thead><tr><th>성명</th><th>세목</th><th>접수번호</th><th>신고일자</th><th>접수증</th><th>납부서</th></tr></thead>
<tbody id="rows"></tbody></table>
<div class="w2pagenavigation" id="nav"></div>
<script>
var page = 1, query = '', enc = encodeURIComponent;
function get(url) { var x = new XMLHttpRequest(); x.open('GET', url, false); x.send(); return JSON.parse(x.responseText); }
function $(id) { return document.getElementById(id); }
function render(r) {
  $('total').textContent = r.total;
  $('rows').innerHTML = '';
  r.rows.forEach(function (c, i) {
    var tr = document.createElement('tr');
    tr.setAttribute('data-trindex', i);
    tr.innerHTML = '<td data-col_id="txprNm"></td><td data-col_id="txitmNm">양도소득세</td>' +
      '<td data-col_id="rcatNo"><a href="javascript:void(0)"></a></td><td data-col_id="rtnDt"></td>' +
      '<td data-col_id="col_tfr"><button type="button" title="접수증 보기">보기</button></td>' +
      '<td data-col_id="col_pypp"><button type="button" title="납부서 보기">납부서 보기</button></td>';
    tr.cells[0].textContent = c.name;
    tr.cells[2].firstChild.textContent = c.rcatNo;
    tr.cells[3].textContent = c.date;
    tr.cells[2].firstChild.onclick = function () { window.open('/websquare/popup.html?w2xPath=/ui/rn/a/a/UTERNAAZ34.xml&rcatNo=' + enc(c.rcatNo)); };
    tr.cells[4].firstChild.onclick = function () { window.open('/clipreport/viewer.html?doc=receipt&rcatNo=' + enc(c.rcatNo)); };
    tr.cells[5].firstChild.onclick = function () { napModal(c); };
    $('rows').appendChild(tr);
  });
  $('nav').innerHTML = '';
  for (var p = 1; p <= r.pages; p++) $('nav').appendChild(document.createElement(p == page ? 'strong' : 'span')).textContent = p + ' ';
  if (page < r.pages) {
    var a = $('nav').appendChild(document.createElement('a'));
    a.href = 'javascript:void(0)'; a.textContent = '다음';
    a.onclick = function () { setTimeout(function () { page++; render(get('/websquare/list?' + query + '&page=' + page)); }, 700); };
  }
  get('/__standin/shown?rcat=' + enc(r.rows.map(function (c) { return c.rcatNo; }).join(',')));
}
$('btnSearch').onclick = function () {
  page = 1;
  query = 'txitm=' + enc($('txitm').value) + '&from=' + enc($('fromDt_input').value) + '&to=' + enc($('toDt_input').value);
  render(get('/websquare/list?' + query + '&page=1'));
};
function napModal(c) {
  var m = document.createElement('div'), h = '<h4>납부서 목록</h4><table>';
  m.id = 'napModal';
  for (var i = 0; i < c.napbu; i++) h += '<tr><td>양도소득세 납부서 ' + (i + 1) + '</td><td><img src="/img/btn_print.gif" alt="출력" width="16" height="16"></td></tr>';
  m.innerHTML = h + '</table><button type="button">닫기</button>';
  m.querySelectorAll('img').forEach(function (img, i) {
    img.onclick = function () { window.open('/clipreport/viewer.html?doc=napbu&rcatNo=' + enc(c.rcatNo) + '&seq=' + i); };
  });
  m.querySelector('button').onclick = function () { m.remove(); if (get('/__standin/rowdone').expired) expire(); };
  document.body.appendChild(m);
}
function expire() { clearInterval(timer); document.body.innerHTML = '<p>세션이 만료되었습니다. 다시 로그인 해주세요.</p>'; }
var timer = setInterval(function () {
  fetch('/__standin/state').then(function (r) { return r.json(); }).then(function (s) { if (s.expired) expire(); }, function () {});
}, 500);
</script></body></html>'''

SINGO = '''<!doctype html><html><head><meta charset="utf-8"><title>신고서 미리보기</title><style>
body{font:13px sans-serif;margin:4px} #menu{float:left;width:170px} #menu a{display:block;border:1px solid #aaa;margin:2px;padding:4px;cursor:pointer}
.w2anchor_selected{background:#cde} #reportFrame{width:calc(100% - 190px);height:400px;border:1px solid #888}
</style></head><body>
<div id="menu">
<a id="mf_gen_FrmlList_0_txt_Frml" class="w2anchor msbu_cssBtn w2anchor_selected"><span>양도소득과세표준 신고 및 납부계산서</span></a>
<a id="mf_gen_FrmlList_1_txt_Frml" class="w2anchor msbu_cssBtn"><span>주식등 양도소득금액 계산명세서</span></a>
</div>
<iframe name="reportFrame" id="reportFrame" src="/clipreport/viewer.html?doc=singo&amp;embed=1&amp;rcatNo={RCAT}"></iframe>
<script>
var currentFrml = 0, forms = document.querySelectorAll('#menu a');
forms.forEach(function (a, i) {
  a.addEventListener('click', function () {
    currentFrml = i;
    forms.forEach(function (b, j) { b.classList.toggle('w2anchor_selected', i == j); });
    frames.reportFrame.show();
  });
});
</script></body></html>'''

VIEWER = '''<!doctype html><html><head><meta charset="utf-8"><title>ClipReport</title><style>
body{font:13px sans-serif;margin:0} #bar{background:#dde;padding:4px}
#bar button{width:28px;height:28px;margin-right:4px;border:1px solid #667;background:#fff}
#paper{margin:8px;padding:12px;border:1px solid #999}
.dlg{position:fixed;left:20px;top:50px;background:#fff;border:2px solid #345;padding:12px;z-index:9}
</style></head><body>
<div id="bar"><button class="report_menu_print_button" title="인쇄"></button><button class="report_menu_save_button" title="저장"></button></div>
<div id="paper"><h3 id="doc"></h3><p>성명: {NAME}</p><p>접수번호: {RCAT}</p></div>
<script>
var q = new URLSearchParams(location.search), doc = q.get('doc');
var forms = ['양도소득과세표준 신고 및 납부계산서', '주식등 양도소득금액 계산명세서'];
function frml() { return parent.currentFrml || 0; }
function show() { document.getElementById('doc').textContent = doc == 'singo' ? forms[frml()] : doc == 'receipt' ? '접수증' : '납부서'; }
function dialog(text, label, then) {
  var d = document.body.appendChild(document.createElement('div'));
  d.className = 'dlg';
  d.innerHTML = '<p></p><button class="report_view_button"></button> <button class="report_view_button">닫기</button>';
  d.children[0].textContent = text;
  d.children[1].textContent = label;
  d.children[1].onclick = function () { d.remove(); then(); };
  d.children[2].onclick = function () { d.remove(); };
}
function save() {
  var a = document.body.appendChild(document.createElement('a'));
  a.download = '';
  a.href = '/clipreport/pdf?doc=' + doc + '&frml=' + frml() + '&seq=' + (q.get('seq') || 0) + '&rcatNo=' + encodeURIComponent(q.get('rcatNo'));
  a.click();
  a.remove();
}
document.querySelector('.report_menu_print_button').onclick = function () {
  dialog('인쇄 방식을 선택하세요.', '인쇄', function () { dialog('인쇄 안내 - PDF 파일로 저장합니다.', '저장', save); });
};
document.querySelector('.report_menu_save_button').onclick = function () { dialog('PDF 파일로 저장합니다.', '저장', save); };
show();
</script></body></html>'''


def pdf(title, lines, marker):
    """A one-page PDF: Korean lines in a standard (not embedded) Korean font, then an ASCII marker line."""
    ops = ['BT /F2 14 Tf 50 790 Td 22 TL'] + ['<%s> Tj T*' % s.encode('utf-16-be').hex() for s in lines]
    ops.append('/F1 9 Tf (%s) Tj ET' % marker.replace('\\', '').replace('(', '').replace(')', ''))
    stream = '\n'.join(ops).encode('ascii')
    objs = [b'<< /Type /Catalog /Pages 2 0 R >>',
            b'<< /Type /Pages /Kids [3 0 R] /Count 1 >>',
            b'<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R /F2 6 0 R >> >> /Contents 4 0 R >>',
            b'<< /Length %d >>\nstream\n%s\nendstream' % (len(stream), stream),
            b'<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>',
            b'<< /Type /Font /Subtype /Type0 /BaseFont /HYGoThic-Medium /Encoding /UniKS-UCS2-H /DescendantFonts [7 0 R] >>',
            b'<< /Type /Font /Subtype /CIDFontType0 /BaseFont /HYGoThic-Medium /CIDSystemInfo << /Registry (Adobe) /Ordering (Korea1) /Supplement 1 >> /FontDescriptor 8 0 R >>',
            b'<< /Type /FontDescriptor /FontName /HYGoThic-Medium /Flags 4 /FontBBox [0 -120 1000 880] /ItalicAngle 0 /Ascent 880 /Descent -120 /CapHeight 880 /StemV 80 >>',
            b'<< /Title <feff%s> /Producer (Hometax stand-in) >>' % title.encode('utf-16-be').hex().encode()]
    out, offsets = b'%PDF-1.4\n', []
    for i, o in enumerate(objs, 1):
        offsets.append(len(out))
        out += b'%d 0 obj\n%s\nendobj\n' % (i, o)
    xref = len(out)
    out += b'xref\n0 %d\n0000000000 65535 f \n' % (len(objs) + 1) + b''.join(b'%010d 00000 n \n' % o for o in offsets)
    return out + b'trailer\n<< /Size %d /Root 1 0 R /Info 9 0 R >>\nstartxref\n%d\n%%%%EOF\n' % (len(objs) + 1, xref)


def expired():
    return STATE['now'] or (STATE['afterRows'] is not None and STATE['rowsDone'] >= STATE['afterRows'])


def digits(s):
    return ''.join(ch for ch in s if ch.isdigit())


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, *a):
        pass

    def send(self, body, ctype='text/html; charset=utf-8', headers=(), code=200):
        body = body.encode('utf-8') if isinstance(body, str) else body
        self.send_response(code)
        for k, v in (('Content-Type', ctype), ('Content-Length', str(len(body))), ('Cache-Control', 'no-store')) + tuple(headers):
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def state(self):
        s = {'expired': expired(), 'rowsDone': STATE['rowsDone'], 'query': STATE['query'], 'shown': STATE['shown']}
        self.send(json.dumps(s, ensure_ascii=False), 'application/json; charset=utf-8')

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        q = {k: v[0] for k, v in urllib.parse.parse_qs(url.query, keep_blank_values=True).items()}
        c = BY_RCAT.get(q.get('rcatNo', ''), {'name': '', 'rcatNo': q.get('rcatNo', '')})
        p = url.path
        if p == '/':
            self.send(START)
        elif p == '/websquare/websquare.html':
            self.send(LIST)
        elif p == '/websquare/list':
            STATE['query'] = {k: q.get(k, '') for k in ('txitm', 'from', 'to', 'page')}
            lo, hi = digits(q.get('from', '')), digits(q.get('to', ''))
            rows = [r for r in CUSTOMERS if q.get('txitm') == '양도소득세' and lo <= digits(r['date']) <= hi]
            page = int(q.get('page') or 1)
            self.send(json.dumps({'total': len(rows), 'pages': math.ceil(len(rows) / PAGE_SIZE),
                                  'rows': rows[(page - 1) * PAGE_SIZE:page * PAGE_SIZE]}, ensure_ascii=False),
                      'application/json; charset=utf-8')
        elif p == '/websquare/popup.html':
            self.send(SINGO.replace('{RCAT}', html.escape(urllib.parse.quote(c['rcatNo']))))
        elif p == '/clipreport/viewer.html':
            self.send(VIEWER.replace('{NAME}', html.escape(c['name'])).replace('{RCAT}', html.escape(c['rcatNo'])))
        elif p == '/clipreport/pdf':
            doc, seq = q.get('doc', ''), int(q.get('seq') or 0)
            if doc == 'singo':
                title = name = SINGO_FORMS[int(q.get('frml') or 0)]
            elif doc == 'receipt':
                title, name = '접수증', '접수증_' + c['rcatNo']
            else:
                title, name = '양도소득세 납부서 %d' % (seq + 1), '납부서_%s_%d' % (c['rcatNo'], seq + 1)
            body = pdf(title, [title, '성명: ' + c['name'], '접수번호: ' + c['rcatNo']],
                       'doc=%s frml=%s seq=%d rcatNo=%s' % (doc, q.get('frml', ''), seq, c['rcatNo']))
            self.send(body, 'application/pdf', [('Content-Disposition', "attachment; filename*=UTF-8''" + urllib.parse.quote(name + '.pdf'))])
        elif p == '/img/btn_print.gif':
            self.send(GIF, 'image/gif')
        elif p == '/__standin/expire':
            STATE.update(now='now' in q, afterRows=int(q['afterRows']) if 'afterRows' in q else None, rowsDone=0)
            self.state()
        elif p == '/__standin/rowdone':
            with LOCK:
                STATE['rowsDone'] += 1
            self.state()
        elif p == '/__standin/shown':
            STATE['shown'] = [r for r in q.get('rcat', '').split(',') if r]
            self.state()
        elif p == '/__standin/state':
            self.state()
        else:
            self.send('not found', 'text/plain', code=404)


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def finish_request(self, request, client_address):
        request.settimeout(60)
        try:
            with CONTEXT.wrap_socket(request, server_side=True) as s:
                Handler(s, client_address, self)
        except OSError:
            pass


tmp = tempfile.mkdtemp()
try:
    subprocess.run(['openssl', 'req', '-x509', '-newkey', 'ec', '-pkeyopt', 'ec_paramgen_curve:prime256v1', '-nodes',
                    '-keyout', tmp + '/key.pem', '-out', tmp + '/cert.pem', '-days', '30', '-subj', '/CN=www.hometax.go.kr',
                    '-addext', 'subjectAltName=DNS:www.hometax.go.kr,DNS:hometax.go.kr,IP:127.0.0.1'],
                   check=True, capture_output=True)
    CONTEXT = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    CONTEXT.load_cert_chain(tmp + '/cert.pem', tmp + '/key.pem')
finally:
    shutil.rmtree(tmp)
Server(('127.0.0.1', args.port), Handler).serve_forever()
