# make test          builds the program, the shlwapi stand-in and the tests, and runs the tests (under Xvfb)
# make run ARGS=...  builds and starts the program (needs a display; under Xvfb: xvfb-run -a make run)
export LD_LIBRARY_PATH := $(CURDIR)/stubs:$(LD_LIBRARY_PATH)
EXE = src/bin/Debug/net48/FileRenamer.exe

.PHONY: build test run
stubs/libshlwapi.so: stubs/shlwapi.c
	gcc -shared -fPIC -O2 -o $@ $<

build: stubs/libshlwapi.so
	dotnet build src/FileRenamer.csproj

test: stubs/libshlwapi.so
	xvfb-run -a dotnet test tests/FileRenamer.Tests

run: build
	mono $(EXE) $(ARGS)
