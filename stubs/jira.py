#!/usr/bin/env python3
"""Stand-in for a Jira site and its sign-in service, which cannot be had here:
    python3 stubs/jira.py PORT USER:PASSWORD ...
It serves the create-issue form of project 10000 (key TEST), stores the issues created with it and
their attachments, answers the REST calls that the program makes, and a sign-in at /login: a page
for the e-mail, then one for the password.
Basic credentials or a session from the sign-in make a user; every request is logged to stderr."""
import base64, email, email.policy, html, json, secrets, sys
from http.cookies import SimpleCookie
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

USERS = dict(arg.split(':', 1) for arg in sys.argv[2:])
PROJECTS = {'10000': 'TEST'}
SESSIONS, ISSUES = {}, {}

FORM = '''<html><head><meta name="ajs-date-complete" content="dd.MM.yyyy HH:mm"></head><body>
<div id="header">Jira: Dashboards, Projects, Issues</div>
<form id="issue-create" action="/secure/CreateIssueDetails.jspa">
<input name="pid" value="{pid}"><input name="issuetype" value="{issuetype}">
<div id="error">{error}</div>
<input id="summary" name="summary" value="{summary}">
<textarea id="description" name="description">{description}</textarea>
<input id="customfield_10100" name="customfield_10100" value="{customfield_10100}">
<input id="customfield_10101" name="customfield_10101" value="{customfield_10101}">
<input id="assignee" name="assignee" value="{assignee}">
<button id="assign-to-me-trigger" onclick="document.getElementById('assignee').value = '{user}'">Assign to me</button>
<input id="create-issue-submit" type="submit" value="Create">
<a id="cancel" href="/secure/Dashboard.jspa">Cancel</a>
</form>
<script>
function $(selector) {{
  var all = {{ parents: function () {{ return all; }}, siblings: function () {{ return all; }}, css: function () {{ return all; }},
    hide: function () {{ if (selector == '#issue-create') document.getElementById('header').hidden = true; return all; }} }};
  return all;
}}
</script></body></html>'''

EMAIL = '''<html><body>
<input id="username" value="{email}"><a id="login-submit" href="/login?{query}">Continue</a></body></html>'''

LOGIN = '''<html><body>
<input id="username" value="{email}"><input id="password" type="password"><div id="error"></div>
<button id="login-submit" onclick="next()">Log in</button><a id="start" href="https://start.atlassian.com/"></a>
<script>
function next() {{
  var request = new XMLHttpRequest();
  request.open('POST', '/login');
  request.send('username=' + encodeURIComponent(document.getElementById('username').value)
    + '&password=' + encodeURIComponent(document.getElementById('password').value));
  if (request.status == 200) document.getElementById('start').click();
  else document.getElementById('error').value = 'Incorrect email address and / or password.';
}}
</script></body></html>'''


def fields(text):
    return {name: values[0] for name, values in parse_qs(text, keep_blank_values=True).items()}


class Jira(BaseHTTPRequestHandler):
    def cookie(self, name):
        morsel = SimpleCookie(self.headers.get('Cookie', '')).get(name)
        return morsel.value if morsel else None

    def user(self):
        """The user name; False for wrong Basic credentials, None for a visitor."""
        auth = self.headers.get('Authorization', '')
        if auth.startswith('Basic '):
            name, _, password = base64.b64decode(auth[6:]).decode().partition(':')
            return name if USERS.get(name) == password else False
        return SESSIONS.get(self.cookie('session'))

    def reply(self, status, body='', kind='text/html', headers=()):
        data = body.encode()
        self.send_response(status)
        for header in headers:
            self.send_header(*header)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def page(self, user, fields):
        if not user or fields.get('pid') not in PROJECTS:
            return self.reply(200, '<html><body><div id="message">Log in or pick a project.</div></body></html>')
        print('editor mode:', self.cookie('jira.editor.user.mode') or 'wysiwyg', file=sys.stderr)
        values = {name: html.escape(fields.get(name, ''))
                  for name in ('pid', 'issuetype', 'summary', 'description', 'customfield_10100', 'customfield_10101', 'assignee')}
        self.reply(200, FORM.format(user=user, error=fields.get('error', ''), **values),
                   headers=[self.login(user)])

    def login(self, user):
        """Starts a session for the user: the header that sets its cookie."""
        token = secrets.token_hex(8)
        SESSIONS[token] = user
        return 'Set-Cookie', 'session=%s; Path=/' % token

    def do_GET(self):
        url = urlsplit(self.path)
        query = fields(url.query)
        user = self.user()
        if user is False:
            return self.reply(401, 'Unauthorized')
        if url.path == '/secure/CreateIssue.jspa':
            return self.page(user, query)
        if url.path == '/login':
            address = query.get('email', '')
            if 'step' not in query:
                step = urlencode({'email': address, 'step': 'password'})
                return self.reply(200, EMAIL.format(email=html.escape(address), query=html.escape(step)))
            page = LOGIN if address in USERS else '<html><body><div id="message">No account for {email}.</div></body></html>'
            return self.reply(200, page.format(email=html.escape(address)))
        issue = ISSUES.get(url.path.rpartition('/')[2])
        if url.path.startswith('/rest/api/2/issue/') and user and issue:
            return self.reply(200, json.dumps(issue), 'application/json')
        self.reply(404, 'Not found')

    def do_POST(self):
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        user = self.user()
        if url.path == '/login':
            form = fields(body.decode())
            if USERS.get(form.get('username')) != form.get('password'):
                return self.reply(401, 'Incorrect email address and / or password.')
            return self.reply(200, 'OK', headers=[self.login(form['username'])])
        if not user:
            return self.reply(401, 'Unauthorized')
        if url.path == '/secure/CreateIssueDetails.jspa':
            form = fields(body.decode())
            if not form.get('summary'):
                return self.page(user, dict(form, error='You must specify a summary of the issue.'))
            key = '%s-%d' % (PROJECTS[form.pop('pid')], len(ISSUES) + 1)
            ISSUES[key] = {'key': key, 'fields': dict(form, reporter=user, attachment=[])}
            return self.reply(302, headers=[('Location', '/browse/' + key)])
        issue = ISSUES.get(url.path.split('/')[-2])
        if url.path.endswith('/attachments') and issue and self.headers.get('X-Atlassian-Token') == 'no-check':
            message = email.message_from_bytes(b'Content-Type: ' + self.headers['Content-Type'].encode() + b'\r\n\r\n' + body,
                                               policy=email.policy.HTTP)
            added = [{'filename': part.get_filename(), 'content': part.get_payload(decode=True).decode('utf-8', 'replace')}
                     for part in message.iter_parts()]
            issue['fields']['attachment'] += added
            return self.reply(200, json.dumps(added), 'application/json')
        self.reply(404, 'Not found')


server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Jira)
print('listening on port', sys.argv[1], file=sys.stderr)
server.serve_forever()
