/*
 * Stand-in for the FTDI D2XX driver (ftd2xx) and the USB I2C analyzer module behind it, which
 * can't be had here: just the calls that src/Module1.cs declares. Built into libftd2xx.so, which
 * Mono loads for "ftd2xx.dll". It reads its settings from the environment at each call:
 *   FTD2XX_MODULES  descriptions of the connected modules, separated by ';'
 *   FTD2XX_RX       file whose bytes the open module sends, in order
 *   FTD2XX_TX       file to which the bytes written with FT_Write are appended
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FT_OK 0
#define FT_INVALID_HANDLE 1
#define FT_DEVICE_NOT_FOUND 2
#define FT_OPEN_BY_DESCRIPTION 2
#define FT_LIST_NUMBER_ONLY 0x80000000u

static unsigned openHandle;
static unsigned lastHandle;
static long rxRead;

/* Copies the description of module index into desc (64 bytes) if given; returns the number of modules. */
static unsigned ListModules(unsigned index,char *desc)
{
	const char *s=getenv("FTD2XX_MODULES");
	unsigned n=0;
	while(s&&*s)
	{
		size_t len=strcspn(s,";");
		if(len>0)
		{
			if((n==index)&&desc)
				snprintf(desc,64,"%.*s",(int)len,s);
			n++;
		}
		s+=len;
		if(*s==';')
			s++;
	}
	return n;
}

unsigned FT_ListDevices(void *pvArg1,void *pvArg2,unsigned dwFlags)
{
	unsigned n=ListModules(-1,NULL);
	if(dwFlags&FT_LIST_NUMBER_ONLY)
	{
		*(unsigned *)pvArg1=n;
		return FT_OK;
	}
	if((uintptr_t)pvArg1>=n)
		return FT_DEVICE_NOT_FOUND;
	ListModules((uintptr_t)pvArg1,pvArg2);
	return FT_OK;
}

unsigned FT_OpenEx(const char *pvArg1,unsigned dwFlags,unsigned *ftHandle)
{
	char desc[64];
	unsigned n=ListModules(-1,NULL);
	for(unsigned i=0;(dwFlags==FT_OPEN_BY_DESCRIPTION)&&(i<n);i++)
	{
		ListModules(i,desc);
		if(strcmp(desc,pvArg1)==0)
		{
			openHandle=++lastHandle;
			rxRead=0;
			*ftHandle=openHandle;
			return FT_OK;
		}
	}
	return FT_DEVICE_NOT_FOUND;
}

unsigned FT_Close(unsigned ftHandle)
{
	if((ftHandle==0)||(ftHandle!=openHandle))
		return FT_INVALID_HANDLE;
	openHandle=0;
	return FT_OK;
}

unsigned FT_Write(unsigned ftHandle,const void *lpBuffer,unsigned dwBytesToWrite,unsigned *lpdwBytesWritten)
{
	const char *path=getenv("FTD2XX_TX");
	if((ftHandle==0)||(ftHandle!=openHandle))
		return FT_INVALID_HANDLE;
	if(path&&*path)
	{
		FILE *f=fopen(path,"ab");
		if(f)
		{
			fwrite(lpBuffer,1,dwBytesToWrite,f);
			fclose(f);
		}
	}
	*lpdwBytesWritten=dwBytesToWrite;
	return FT_OK;
}

/* Opens the FTD2XX_RX file at the first byte not yet read; NULL when there is none. */
static FILE *OpenRx(void)
{
	const char *path=getenv("FTD2XX_RX");
	FILE *f=(path&&*path)?fopen(path,"rb"):NULL;
	if(f&&fseek(f,rxRead,SEEK_SET)!=0)
	{
		fclose(f);
		f=NULL;
	}
	return f;
}

unsigned FT_GetQueueStatus(unsigned ftHandle,unsigned *lpdwAmountInRxQueue)
{
	FILE *f;
	long size=rxRead;
	if((ftHandle==0)||(ftHandle!=openHandle))
		return FT_INVALID_HANDLE;
	f=OpenRx();
	if(f)
	{
		fseek(f,0,SEEK_END);
		size=ftell(f);
		fclose(f);
	}
	*lpdwAmountInRxQueue=(size>rxRead)?(unsigned)(size-rxRead):0;
	return FT_OK;
}

unsigned FT_Read(unsigned ftHandle,void *lpBuffer,unsigned dwBytesToRead,unsigned *lpdwBytesReturned)
{
	FILE *f;
	size_t got=0;
	if((ftHandle==0)||(ftHandle!=openHandle))
		return FT_INVALID_HANDLE;
	f=OpenRx();
	if(f)
	{
		got=fread(lpBuffer,1,dwBytesToRead,f);
		fclose(f);
	}
	rxRead+=got;
	*lpdwBytesReturned=(unsigned)got;
	return FT_OK;
}
