# make: 빌드, make test: 시험, make run: 툴바 대역으로 다운로드 매니저 실행
BIN = $(CURDIR)/bin
MONO_ENV = MONO_IOMAP=all LD_LIBRARY_PATH=$(BIN) LD_PRELOAD=$(BIN)/libkernel32.so

build: $(BIN)/libkernel32.so $(BIN)/WebFileDownloader.dll
	xbuild /nologo /v:minimal tests/FenbeRel.Tests.csproj

$(BIN)/libkernel32.so: stubs/kernel32.c
	mkdir -p $(BIN)
	gcc -Wall -shared -fPIC -o $@ $< -ldl -lpthread

$(BIN)/WebFileDownloader.dll: stubs/WebFileDownloader.c
	mkdir -p $(BIN)
	gcc -Wall -shared -fPIC -o $@ $< -lcurl -lpthread

test: build
	HOME=$$(mktemp -d) xvfb-run -a sh -c 'openbox 2>/dev/null & sleep 1; $(MONO_ENV) nunit-console -nologo -noshadow -noresult $(BIN)/FenbeRel.Tests.dll'

run: build
	mkdir -p $(HOME)/SynonoToolbar
	$(MONO_ENV) mono $(BIN)/Toolbar.exe

.PHONY: build test run
