# STAND-IN launcher for the tests' local S3 server: moto's own server, started on 127.0.0.1.
# moto's server imports flask_cors only to add CORS headers, which nothing here needs, and the
# machine's Python doesn't have it, so a no-op module takes its place before moto loads.
# Usage: python3 stubs/s3-server.py PORT
import sys
import types

flask_cors = types.ModuleType("flask_cors")
flask_cors.CORS = lambda *args, **kwargs: None
sys.modules["flask_cors"] = flask_cors

import moto.server  # noqa: E402  (after the stand-in above)

moto.server.main(["-H", "127.0.0.1", "-p", sys.argv[1]])
